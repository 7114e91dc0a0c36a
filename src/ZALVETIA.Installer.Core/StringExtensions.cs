namespace ZALVETIA.Installer.Core;

/// <summary>string.Replace with a StringComparison, which net48 lacks.</summary>
internal static class StringExtensions
{
    /// <summary>
    /// Matches don't overlap. oldValue must not be empty: IndexOf would find it at start each time
    /// and the loop would never end.
    /// </summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var sb = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            sb.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return sb.Append(text, start, text.Length - start).ToString();
    }
}
