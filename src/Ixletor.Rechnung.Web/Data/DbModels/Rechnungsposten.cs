/*
 * Immutable invoice item row; SenRechnungsPostenID, Periode and Jahr may be null, while RechnungID
 * and BPersonID are always set.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels;

public sealed record Rechnungsposten(int BPeRechnungsPostenID, int? SenRechnungsPostenID, int RechnungID, int BPersonID, string? Bezeichnung,
  string? Bezeichnung2, decimal Anz, decimal NettoBetrag, decimal MwSt, string? Sortierung, short? Periode, short? Jahr)
{
}
