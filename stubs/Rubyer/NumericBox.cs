// Stand-in for the Rubyer WPF control library (not served here): NumericBox, a text box holding a number.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Rubyer;

/// <summary>
/// A TextBox whose text is kept in sync with <see cref="Value"/>. Text that is not a number
/// leaves Value as it was and is put back to Value when the box loses focus; empty text means null.
/// </summary>
public class NumericBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumericBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    private bool syncing;

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (NumericBox)d;
        if (box.syncing)
            return;
        box.syncing = true;
        box.Text = Format((double?)e.NewValue);
        box.syncing = false;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (syncing)
            return;
        string text = Text?.Trim() ?? string.Empty;
        syncing = true;
        if (text.Length == 0)
            Value = null;
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double number))
            Value = number;
        syncing = false;
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        syncing = true;
        Text = Format(Value);
        syncing = false;
    }

    private static string Format(double? value)
    {
        return value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
    }
}
