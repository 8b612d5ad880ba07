namespace print_helper.widget;

/// <summary>
/// Raised by CustomerMessageBox when one of its buttons is clicked.
/// </summary>
public delegate void OnClickListener();
