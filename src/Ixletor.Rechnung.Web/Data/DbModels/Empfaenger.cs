/*
 * Immutable, value-compared record of Name, BLZ and KontoNr, all three non-nullable strings.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels
{
    public sealed record Empfaenger(
        string Name,
        string BLZ,
        string KontoNr);
}
