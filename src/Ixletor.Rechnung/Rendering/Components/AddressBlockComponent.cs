/*
 * Renders a postal address as a column of text lines, one item per line, in a fixed order:
 * salutation with title, name, extra line, street, postal code with city, then the country. Blank
 * or whitespace-only parts are dropped, and a line whose parts are all blank is left out, so no
 * empty rows appear.
 */
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System.Linq;
using Ixletor.Rechnung.InvoiceModels;

namespace Ixletor.Rechnung.Rendering.Components;

public static class AddressBlockComponent
{
    private const float AdditionalInfoZoneCentimetres = 1.77f;

    public static void Compose(IContainer container, AddressReportModel address, bool lastNameFirst)
    {
        // A null address adds nothing to the container.
        if (address == null)
            return;
        container.Column(column =>
        {
            // Parts are joined with single spaces only after filtering out blanks, so a missing
            // title leaves no stray space.
            var salutationAndTitle = string.Join(' ', new[] { address.Salutation, address.Title }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(salutationAndTitle))
                column.Item().Text(salutationAndTitle);

            // The flag only swaps the order, so last name "Muster" and first name "Anna" give
            // "Muster Anna" when true and "Anna Muster" when false.
            var nameParts = lastNameFirst
                ? new[] { address.LastName, address.FirstName }
                : new[] { address.FirstName, address.LastName };
            var name = string.Join(' ', nameParts.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(name))
                column.Item().Text(name);

            if (!string.IsNullOrWhiteSpace(address.ExtraLine))
                column.Item().Text(address.ExtraLine);

            if (!string.IsNullOrWhiteSpace(address.Street))
                column.Item().Text(address.Street);

            var cityLine = string.Join(' ', new[] { address.PostalCode, address.City }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(cityLine))
                column.Item().Text(cityLine);

            // The country appears only when both the flag is set and a name is present, and it is
            // upper-cased with the invariant culture.
            if (address.ShowCountry && !string.IsNullOrWhiteSpace(address.CountryName))
                column.Item().Text(address.CountryName.ToUpperInvariant());

        });
    }
}
