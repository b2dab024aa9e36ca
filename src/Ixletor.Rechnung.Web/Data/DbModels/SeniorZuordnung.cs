/*
 * Immutable row tying a SeniorID to a SenRechnungsPostenID and RechnungID; names, numbers and
 * birth date may be null.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels;

public sealed record SeniorZuordnung(int SeniorID, string? Vorname, string? Nachname, string? SeniorenNummer, string? SeniorenNummer1,
  string? VNummer1, DateTime? Geburtsdatum, int SenRechnungsPostenID, int RechnungID)
{
}
