using Newtonsoft.Json.Linq;

namespace print_helper.component.utils;

public static class ObjectExtensions
{
    /// <summary>
    /// A deep copy of the token.
    /// </summary>
    public static T Copy<T>(this T token) where T : JToken
    {
        return (T)token.DeepClone();
    }
}
