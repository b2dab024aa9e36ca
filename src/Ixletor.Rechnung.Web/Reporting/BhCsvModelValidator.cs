using FluentValidation;
using Ixletor.Rechnung.InvoiceModels;

namespace Ixletor.Rechnung.Web.Reporting;

/// <summary>
/// Runs before the BH files are written. A row whose senior has no BH-Leistungs-ID row keeps an
/// empty LeistungsId and fails here.
/// </summary>
public class BhCsvModelValidator : AbstractValidator<BhCsvModel>
{
    public BhCsvModelValidator()
    {
        RuleForEach(m => m.DataRows)
            .Must(row => !string.IsNullOrEmpty(row.LeistungsId))
            .WithMessage((_, row) => $"Für {row.Person} ist keine BH-Leistungs-ID hinterlegt!");
    }
}
