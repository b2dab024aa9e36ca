/*
 * Describes a fifteen-column CSV line format for CsvHelper. BhCsvRow holds one line's values, and
 * BhCsvRowMap ties each value to a header name and a column position. Two nested converters write
 * DateOnly values as compact digit strings. BhCsvModel pairs a list of these rows with a few
 * single values kept outside the rows.
 */
using CsvHelper.Configuration;

namespace Ixletor.Rechnung.InvoiceModels;

public class BhCsvModel
{
    public string? KontaktName;
    public string? KontaktTelefon;
    public string? KontaktMail;
    public string? UnsereUid;
    public decimal? Taschengeld;

    /// <summary>
    /// Starts empty, so rows can be added without a null check.
    /// </summary>
    public List<BhCsvRow> DataRows = new();
    
    
    /// <summary>
    /// Positional record whose parameters line up with the map's indexes 0 to 14; only MengeAnzahl
    /// and the two day dates are nullable.
    /// </summary>
    public record BhCsvRow(
        string RechnungsNr,
        string LeistungsId,
        string Tarifcode,
        decimal? MengeAnzahl,
        decimal Netto,
        decimal Vorsteuer,
        decimal Vorsteuersatz,
        DateOnly VonMonat,  // Format: YYYYMM
        DateOnly BisMonat,  // Format: YYYYMM
        string Leistungsbezeichnung,
        string Person,
        string Rechnungssteller,
        string Empty,    // Header is empty string at index 12
        DateOnly? LeistungVon,  // Format: YYYYMMDD
        DateOnly? LeistungBis)  // Format: YYYYMMDD
    {
    }
    
    public class BhCsvRowMap : ClassMap<BhCsvRow>
    {
        /// <summary>
        /// Every member gets both a header name and a zero-based column index, and the indexes run
        /// 0 to 14 in record order.
        /// </summary>
        public BhCsvRowMap()
        {
            Map(m => m.RechnungsNr).Name("RechnungsNr").Index(0);
            Map(m => m.LeistungsId).Name("LeistungsID").Index(1);
            Map(m => m.Tarifcode).Name("Tarifcode").Index(2);
            Map(m => m.MengeAnzahl).Name("Menge/Anzahl").Index(3);
            Map(m => m.Netto).Name("Netto").Index(4);
            Map(m => m.Vorsteuer).Name("Vorsteuer").Index(5);
            Map(m => m.Vorsteuersatz).Name("Vorsteuersatz").Index(6);
            // Month columns are written as YYYYMM
            Map(m => m.VonMonat).Name("von Monat").Index(7).TypeConverter<DateOnlyMonthConverter>();
            Map(m => m.BisMonat).Name("bis Monat").Index(8).TypeConverter<DateOnlyMonthConverter>();
            Map(m => m.Leistungsbezeichnung).Name("Leistungsbezeichnung").Index(9);
            Map(m => m.Person).Name("Person").Index(10);
            Map(m => m.Rechnungssteller).Name("Rechnungssteller").Index(11);
            // The thirteenth column has an empty header, so it is matched by the empty name at
            // index 12.
            Map(m => m.Empty).Name("").Index(12);
            // Day columns are written as YYYYMMDD
            Map(m => m.LeistungVon).Name("LeistungVon").Index(13).TypeConverter<DateOnlyDayConverter>();
            Map(m => m.LeistungBis).Name("LeistungBis").Index(14).TypeConverter<DateOnlyDayConverter>();
        }
        
        // Custom converter for DateOnly month conversions
        public class DateOnlyMonthConverter : CsvHelper.TypeConversion.DefaultTypeConverter
        {
            public override string ConvertToString(object? value, CsvHelper.IWriterRow row, MemberMapData memberMapData)
            {
                // A date in the third month is written as its four-digit year followed by 03, and
                // the day is dropped; anything that isn't a DateOnly, null included, falls back to
                // the default conversion.
                if (value is DateOnly dateOnly)
                {
                    // Output as YYYYMM format
                    return dateOnly.ToString("yyyyMM");
                }
                return base.ConvertToString(value, row, memberMapData);
            }
        }
        
        // Custom converter for DateOnly day conversions  
        public class DateOnlyDayConverter : CsvHelper.TypeConversion.DefaultTypeConverter
        {
            public override string ConvertToString(object? value, CsvHelper.IWriterRow row, MemberMapData memberMapData)
            {
                // Null, as for a missing LeistungVon or LeistungBis, writes an empty cell and
                // never reaches the default converter.
                if (value == null)
                {
                    return string.Empty;
                }
                // Day 7 of month 3 is written as the four-digit year followed by 0307.
                if (value is DateOnly dateOnly)
                {
                    // Output as YYYYMMDD format
                    return dateOnly.ToString("yyyyMMdd");
                }
                return base.ConvertToString(value, row, memberMapData);
            }
        }
    }
}
