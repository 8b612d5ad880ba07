// Stand-in for the XAct extension-method library (not served here): Map, ForEach and IsNull as the program calls them.
// The class is not named ObjectExtensions: the program has its own print_helper.component.utils.ObjectExtensions.
namespace XAct;

public static class XActExtensions
{
    /// <summary>Projects each element; the result is computed at once, not lazily.</summary>
    public static IEnumerable<TResult> Map<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
    {
        return source.Select(selector).ToList();
    }

    /// <summary>
    /// Runs the action on each element (e.g. the child tokens of a JToken). List&lt;T&gt;.ForEach,
    /// an instance method, still wins for lists.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (T item in source)
            action(item);
    }

    public static bool IsNull(this object value)
    {
        return value == null;
    }
}
