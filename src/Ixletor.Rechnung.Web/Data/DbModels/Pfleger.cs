/*
 * Immutable record of an integer PflegerID with an optional Vorname and Nachname.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels
{
    public sealed record Pfleger(
        int PflegerID,
        string? Vorname,
        string? Nachname);
}
