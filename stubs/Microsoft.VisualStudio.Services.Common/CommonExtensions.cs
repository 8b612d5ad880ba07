// Stand-in for the Microsoft.VisualStudio.Services.Common package (not served here): the TryGetValue and ForEach extensions the program calls.
namespace Microsoft.VisualStudio.Services.Common;

public static class CommonExtensions
{
    /// <summary>
    /// Reads a value as T: a value that already is T (or null) is returned as it is, any other
    /// value goes through Convert.ChangeType. Returns false (and default) when the key is
    /// missing or the value cannot be converted.
    /// </summary>
    public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T value)
    {
        value = default;
        if (dictionary == null || key == null || !dictionary.TryGetValue(key, out object raw))
            return false;
        if (raw == null)
            return true;
        if (raw is T typed)
        {
            value = typed;
            return true;
        }
        try
        {
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            value = (T)Convert.ChangeType(raw, target, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Runs the action on each element (e.g. the child tokens of a JToken).</summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (T item in source)
            action(item);
    }
}
