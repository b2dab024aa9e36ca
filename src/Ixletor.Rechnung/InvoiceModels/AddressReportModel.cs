/*
 * Carries an address's parts into a report and decides whether its country gets printed.
 */
namespace Ixletor.Rechnung.InvoiceModels;

public sealed record AddressReportModel(string Salutation, string Title, string FirstName, string LastName, string ExtraLine, string Street, string PostalCode, string City, string Country, string CountryName)
{
    /// <summary>
    /// False for blank, "AT" or "A", with case and outer spaces ignored.
    /// </summary>
    public bool ShowCountry => 
        !string.IsNullOrWhiteSpace(Country) && 
        !string.Equals(Country.Trim(), "AT", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(Country.Trim(), "A", StringComparison.OrdinalIgnoreCase);
}
