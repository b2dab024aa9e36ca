/*
 * Immutable positional record grouping four values, compared by value rather than reference;
 * SeniorId may be null.
 */
namespace Ixletor.Rechnung.Web.Data.DbModels;

public record BhLeistungsIds(string RNummer, int? SeniorId, string Verpflegskosten, string Eigenmittel);
