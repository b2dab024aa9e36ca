/*
 * Immutable, value-compared record of a name and postal address; Nachname, Anschrift,
 * Postleitzahl, Ort and Land are the only non-nullable strings.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels
{
    public sealed record Bezugsperson(
        int BPersonID,
        string? Anrede,
        string? Titel,
        string Nachname,
        string? Vorname,
        string? Feld1,
        string Anschrift,
        string Postleitzahl,
        string Ort,
        string Land,
        string? LandBezeichnung);
}
