/*
 * Renders the whole HTML page shell in code, with German as the document language. The head holds
 * metadata, a base href read from configuration, a theme script, the stylesheet, the import map
 * and the head outlet. The body hosts the routed content, followed by the Blazor script and the
 * layout script.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace Ixletor.Rechnung.Web.Components
{
    public class App : ComponentBase
    {
        [Inject]
        public IConfiguration Configuration { get; set; } = default!;

        /// <summary>
        /// Normalises the configured path to one trailing slash: "/app//" becomes "/app/", and a
        /// missing value yields "/".
        /// </summary>
        private string BaseHref => (Configuration["Hosting:VirtualPath"] ?? string.Empty).TrimEnd('/') + "/";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are literals the renderer uses to diff frames, so keep them unique
            // and increasing when editing.
            builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
            builder.OpenElement(1, "html");
            builder.AddAttribute(2, "lang", "de");

            // <head>
            builder.OpenElement(3, "head");
            builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    ");

            builder.OpenElement(5, "base");
            builder.AddAttribute(6, "href", BaseHref);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n    ");

            // Runs inline before the stylesheet link, so the stored theme, or "light", is set
            // before styles apply.
            builder.AddMarkupContent(8, "<script>document.documentElement.dataset.theme = localStorage.getItem(\"theme\") || \"light\";</script>\n    ");

            builder.OpenElement(9, "link");
            builder.AddAttribute(10, "rel", "stylesheet");
            builder.AddAttribute(11, "href", Assets["css/site.css"]);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n    ");

            builder.OpenComponent<ImportMap>(13);
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\n    <link rel=\"icon\" type=\"image/png\" href=\"favicon.png\">\n    ");

            builder.OpenComponent<HeadOutlet>(15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n\n");

            // <body>
            builder.OpenElement(17, "body");
            builder.OpenComponent<Routes>(18);
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\n    <script src=\"_framework/blazor.web.js\"></script>\n    ");

            builder.OpenElement(20, "script");
            builder.AddAttribute(21, "defer");
            // Assets maps the path through the app's static asset collection, as for the
            // stylesheet.
            builder.AddAttribute(22, "src", Assets["Components/Layout/MainLayout.razor.js"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
