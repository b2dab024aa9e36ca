/*
 * Groups a digit string as 4-2-2-2, so "1234010180" gives "1234-01.01.80".
 */
namespace Ixletor.Rechnung.Rendering.Formatting;

public static class VNumberFormater
{
    public static string FormatVNummer(this string vnr)
    {
        if (string.IsNullOrEmpty(vnr))
            return null;

        return $"{Group(1, 4)}-{Group(5, 2)}.{Group(7, 2)}.{Group(9, 2)}";

        string Group(int start, int len)
        {
            // Groups past the end yield "", so "12345" gives "1234-5..".
            return start <= vnr.Length ? vnr.Substring(start - 1, Math.Min(len, vnr.Length - start + 1)) : "";
        }
    }
}
