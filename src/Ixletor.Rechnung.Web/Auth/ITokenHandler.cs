/*
 * Contract for turning a token string, which may carry a tenant, into claims.
 */
using System.Security.Claims;

namespace Ixletor.Rechnung.Web.Auth
{
    public interface ITokenHandler
    {
        Task<Claim[]> Get(string tokenWithTenant);
    }
}
