/*
 * Immutable record carrying a BPersonID with KTNummer, BLZ, KontoNr, KontoID and UID strings.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels
{
    public sealed record KostentraegerInfo(
        int BPersonID,
        string KTNummer,
        string BLZ,
        string KontoNr,
        string KontoID,
        string UID);
}
