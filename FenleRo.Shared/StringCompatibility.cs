namespace FenleRo.Shared;

/// <summary>
/// string.Replace with a comparison is .NET Core only; this gives the parts the same call on net48.
/// </summary>
public static class StringCompatibility
{
    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal)
            return value.Replace(oldValue, newValue);

        var builder = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            builder.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return builder.Append(value, start, value.Length - start).ToString();
    }
}
