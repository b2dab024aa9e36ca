using Ixletor.Rechnung.Klient;
using Ixletor.Rechnung.Web.Data.DbModels;

namespace Ixletor.Rechnung.Web.Data.DbModels;

/// <summary>
/// Rechnung is fully qualified because the bare name here would resolve to the Ixletor.Rechnung
/// namespace.
/// </summary>
public sealed record RechnungRohdaten(IReadOnlyList<Ixletor.Rechnung.Web.Data.DbModels.Rechnung> Rechnungen, IReadOnlyList<Bezugsperson> Bezugspersonen,
  IReadOnlyList<KostentraegerInfo> KostentraegerInfos, IReadOnlyList<Rechnungsposten> Rechnungsposten, IReadOnlyList<Pfleger> Pfleger,
  IReadOnlyList<SeniorZuordnung> SeniorZuordnungen, Empfaenger? Empfaenger = null)
{
}
