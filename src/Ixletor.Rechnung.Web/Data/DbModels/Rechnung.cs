/*
 * Immutable record of a RechnungID and Datum, with a nullable PflegerID matching the integer
 * Pfleger.PflegerID.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels
{
    public sealed record Rechnung(
        int RechnungID,
        string? RNummer,
        DateTime Datum,
        int? PflegerID,
        string? RechnungsText);
}
