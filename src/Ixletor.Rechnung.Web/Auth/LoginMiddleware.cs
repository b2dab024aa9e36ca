/*
 * Signs a user in from a token in the query string: the token handler turns it into claims, an
 * optional template claim is appended, a login event is raised, and the principal is signed in.
 * Only the Rechnung use case redirects to InvoiceView; every other path signs out and redirects to
 * loginerror.
 */
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;

namespace Ixletor.Rechnung.Web.Auth;

/// <summary>
/// Implements login via token passed in query string.
/// </summary>
public class LoginMiddleware(RequestDelegate _)
{
    public async Task InvokeAsync(HttpContext httpContext, ITokenHandler td45TokenHandler, AccountEventService accountEventService, ILogger<LoginMiddleware> logger)
    {
        logger.LogDebug("Invoke LoginMiddleware");
        var token = httpContext.Request.Query["token"].FirstOrDefault();

        // Base URL for both redirects, with "/login" removed from PathBase regardless of case, so
        // a PathBase of /app/Login becomes /app.
        var to = $"{httpContext.Request.Scheme}://{httpContext.Request.Host}{httpContext.Request.PathBase.ToString().Replace("/login", "", StringComparison.OrdinalIgnoreCase)}";
        if (!string.IsNullOrEmpty(token))
        {
            var settings = await td45TokenHandler.Get(token);
            if (settings != null && settings.Length > 0)
            {
                var template = httpContext.Request.Query["template"].FirstOrDefault();
                if (!string.IsNullOrEmpty(template))
                {
                    settings = [.. settings, new(TdClaimTypes.Template, template)];
                }

                var claimIdentity = new ClaimsIdentity(settings, "auth");
                var claimsPrincipal = new ClaimsPrincipal(claimIdentity);

                // Missing claims give an empty SessionId, and a missing or non-integer PflegerId
                // gives UserId 0.
                var loginEvent = new LoginEventArgs()
                {
                    SessionId = claimsPrincipal.Claims.Where(x => x.Type == TdClaimTypes.SessionId).FirstOrDefault()?.Value ?? string.Empty,
                    UserId = int.TryParse(claimsPrincipal.Claims.Where(x => x.Type == TdClaimTypes.PflegerId).FirstOrDefault()?.Value ?? string.Empty, out var id) ? id : 0
                };
                await accountEventService.RaiseEventAsync(loginEvent);

                await httpContext.SignInAsync(claimsPrincipal);

                // A missing or non-numeric UseCase claim becomes 0 before the cast.
                int uc = int.TryParse(claimsPrincipal.Claims.Where(x => x.Type == TdClaimTypes.UseCase).FirstOrDefault()?.Value ?? string.Empty, out var useCase) ? useCase : 0;
                TdUseCases tdUseCase = (TdUseCases)uc;
                if (tdUseCase == TdUseCases.Rechnung)
                {
                    httpContext.Response.Redirect($"{to}/InvoiceView", false);
                    return;
                }
            }
        }

        // Reached for a missing token, empty settings, or a non-Rechnung use case, which signs out
        // the principal just signed in.
        logger.LogDebug("LoginMiddleware with loginerror");
        await httpContext.SignOutAsync();
        httpContext.Response.Redirect($"{to}/loginerror", false);
    }
}
