/*
 * Immutable positional records hold one invoice cover sheet: header and contact fields, an address
 * model, a read-only list of line records and decimal totals.
 */
using System;
using System.Collections.Generic;

namespace Ixletor.Rechnung.InvoiceModels
{
    /// <summary>
    /// Value equality compares Zeilen by list reference; Akonto alone may be null.
    /// </summary>
    public sealed record BhDeckblattReportModel(
          string RechnungsNummer
        , DateTime Rechnungsdatum
        , AddressReportModel Address
        , string KostenträgerUid
        , string Abrechnungszeitraum
        , string KontaktName
        , string KontaktTelefon
        , string KontaktMail
        , IReadOnlyList<BhDeckblattLine> Zeilen
        , decimal Netto
        , decimal UstBetrag
        , decimal UstSatz
        , decimal Brutto
        , decimal Eigenerlaege
        , decimal? Akonto
        , decimal ZuZahlen
        , string Rechungstext);
    /// <summary>
    /// Summe is stored as given, not derived from Menge and Tarif.
    /// </summary>
    public sealed record BhDeckblattLine(
          string Bezeichnung
        , decimal Menge
        , decimal Tarif
        , string Einheit
        , decimal Summe);
}
