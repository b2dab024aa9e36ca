/*
 * Formats invoice dates with the Austrian German culture: a long form with the month spelled out,
 * and a numeric day.month.year short form for DateTime and DateOnly.
 */
using System.Globalization;

namespace Ixletor.Rechnung.Rendering.Formatting;

public static class GermanDateFormat
{
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-AT");

    public static string LongFormat(DateTime date) => date.ToString("dd. MMMM yyyy", Culture);

    public static string ShortFormat(DateTime date) => date.ToString("dd.MM.yyyy", Culture);

    public static string ShortFormat(DateOnly date) => date.ToString("dd.MM.yyyy", Culture);
}
