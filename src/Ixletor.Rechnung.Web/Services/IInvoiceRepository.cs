/*
 * Contract for loading raw invoice data for the given invoice ids from a named database, with
 * optional cancellation.
 */
using Ixletor.Rechnung.Web.Data.DbModels;

namespace Ixletor.Rechnung.Web.Services
{
    public interface IInvoiceRepository
    {
        Task<RechnungRohdaten> LoadAsync(
            IReadOnlyCollection<int> invoiceIds,
            string database,
            CancellationToken ct = default);
    }
}
