/*
 * Contract that maps a database key to its connection string.
 */
namespace Ixletor.Rechnung.Web.Services
{
    public interface IConnectionStringProvider
    {
        string GetConnectionString(string database);
    }
}
