/*
 * Configures and starts the web app. Serilog is set up first. The settings are loaded once and
 * registered both as themselves and as the connection-string provider. Then the data, PDF and CSV
 * services are registered, along with cookie authentication that sends unauthenticated and denied
 * users to /loginerror. Finally the pipeline is built: authentication, authorization and
 * antiforgery, a /login branch, then static assets, Razor components and the remaining endpoints.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Serilog;
using Ixletor.Rechnung.Klient;
using Ixletor.Rechnung.Klient.Reporting;
using Ixletor.Rechnung.Provider;
using Ixletor.Rechnung.Rendering;
using Ixletor.Rechnung.Web;
using Ixletor.Rechnung.Web.Auth;
using Ixletor.Rechnung.Web.Components;
using Ixletor.Rechnung.Web.Data;
using Ixletor.Rechnung.Web.Reporting;
using Ixletor.Rechnung.Web.Services;

var builder = WebApplication.CreateBuilder(args);

// Serilog first: TdSettings.Load logs through the static Log.
Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).CreateLogger();
builder.Services.AddSerilog();

TdSettings settings = TdSettings.Load(builder.Configuration);
// Runs once at startup, before the app is built, so it precedes every request that renders a PDF.
QuestPdfLicense.Apply();

builder.Services.AddSingleton(settings);
// The same settings instance answers connection-string lookups, e.g. for HostInvoiceIdsResolver,
// so no second copy of the configuration exists.
builder.Services.AddSingleton<IConnectionStringProvider>(settings);
builder.Services.AddSingleton<ITokenHandler, Td45TokenHandler>();
builder.Services.AddSingleton<AccountEventService>();
builder.Services.AddSingleton<IInvoiceRepository, InvoiceRepository>();
builder.Services.AddSingleton<IInvoiceProvider, InvoiceProvider>();
// Scoped services get one instance per request scope, unlike the singletons above, which are
// shared by all requests.
builder.Services.AddScoped<InvoiceService>();
builder.Services.AddScoped<HostInvoiceIdsResolver>();
builder.Services.AddScoped<BhCsvCreator>();

// Wer nicht angemeldet ist, landet auf der Fehlerseite der Anmeldung.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/loginerror";
        options.AccessDeniedPath = "/loginerror";
    });
builder.Services.AddAuthorization();
builder.Services.AddRazorComponents();

var app = builder.Build();

// Authentication has to come before authorization so that the cookie's user is known when access
// is checked.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

// Map branches the pipeline: requests under /login are handled by LoginMiddleware alone and never
// reach the components or endpoints mapped below.
app.Map("/login", login => login.UseMiddleware<LoginMiddleware>());

app.MapStaticAssets();
app.MapRazorComponents<App>();
app.MapEndpoints(app.Environment);

app.Run();
