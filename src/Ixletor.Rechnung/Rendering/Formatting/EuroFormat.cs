/*
 * Formats decimals with a comma as the decimal separator and a dot as the group separator, for
 * amounts, percents and quantities.
 */
using System.Globalization;

namespace Ixletor.Rechnung.Rendering.Formatting;

public static class EuroFormat
{
    private static readonly NumberFormatInfo NumberFormat = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberDecimalDigits = 2
    };

    /// <summary>
    /// Negative values are negated and given a "- " prefix, so the sign comes before the euro
    /// symbol: -1234.5 gives "- € 1.234,50".
    /// </summary>
    public static string Amount(decimal value)
    {
        return value < 0
            ? "- € " + (-value).ToString("N2", NumberFormat)
            : "€ " + value.ToString("N2", NumberFormat);
    }

    public static string Number(decimal value)
    {
        return value < 0
            ? "- " + (-value).ToString("N2", NumberFormat)
            : value.ToString("N2", NumberFormat);
    }

    public static string TrailingAmount(decimal value)
    {
        return value < 0
            ? "- " + (-value).ToString("N2", NumberFormat) + " €"
            : value.ToString("N2", NumberFormat) + " €";
    }

    /// <summary>
    /// One optional decimal place and no grouping: 7 gives "7%", 7.5 gives "7,5%".
    /// </summary>
    public static string Percent(decimal value)
    {
        return value.ToString("0.#", NumberFormat) + "%";
    }

    public static string Quantity(decimal value)
    {
        // Up to two decimals without group separators: 1234.5 gives "1234,5".
        return value.ToString("0.##", NumberFormat);
    }
}
