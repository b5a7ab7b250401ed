#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Routing;
    using VALRELIO.Dashboard.Service.Models;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Operations/Kind.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Operations_Kind : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<VALRELIO.Dashboard.Service.Models.ChildSearchResultViewModel>
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("ops-search"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("role", new global::Microsoft.AspNetCore.Html.HtmlString("search"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
  
    ViewData["Title"] = "Kinderfinder";
    var pathBase = Context.Request.PathBase.ToString();

            WriteLiteral("\n<main class=\"shell ops-page\">\n    <section class=\"hero compact-hero\">\n        <div class=\"hero-main\">\n            <div class=\"school-mark\"><span class=\"school-icon\">GTP</span> ");
                                                                      Write(Model.SchoolName);

            WriteLiteral("</div>\n            <h1>Kinderfinder</h1>\n            <p>Name, Klasse oder Angebot eingeben. Sie sehen den heutigen Plan, die Laufkarte, den Anwesenheitsstatus und – je nach Rolle – Kontakte und Abholberechtigte.</p>\n        </div>\n        <aside class=\"hero-side\">\n            <div>\n                <div class=\"date\">");
                            Write(Model.DataTimestamp.ToString("dddd, dd. MMMM yyyy"));

            WriteLiteral("</div>\n            <div class=\"big-number\" data-kinderfinder-count>");
                                                      Write(Model.Hits.Count);

            WriteLiteral("</div>\n            <div class=\"label\" data-kinderfinder-label>");
                                                 Write(string.IsNullOrWhiteSpace(Model.Query) ? "erste Treffer" : "Treffer");

            WriteLiteral("</div>\n            </div>\n        </aside>\n    </section>\n\n    <section class=\"panel\">\n        ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "3045c85fd02594c6b1d847f6aad0541b8f7b5f2e62cb122788f8a664d28f50f16440", async() => {
                WriteLiteral("\n            <label class=\"field\">\n                <span>Suche</span>\n                <input type=\"search\" id=\"kinderfinderSearch\" name=\"q\"");
                BeginWriteAttribute("value", " value=\"", 1285, "\"", 1305, 1);
WriteAttributeValue("", 1293, Model.Query, 1293, 12, false);

                EndWriteAttribute();
                WriteLiteral(" placeholder=\"z. B. Emma, 2a oder Fußball\" autofocus autocomplete=\"off\" />\n            </label>\n            <button class=\"button primary\" type=\"submit\">Suchen</button>\n        ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "action", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 1056, pathBase, 1056, 11, false);
            AddHtmlAttributeValue("", 1067, "/kind", 1067, 5, true);
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            BeginWriteTagHelperAttribute();
                                                    Write(pathBase);

            WriteLiteral("/kind/treffer");
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("data-treffer-url", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
            if (Model.RestrictedToOwnGroups)
            {

                WriteLiteral("            <p class=\"ops-hint\">Sie sehen nur Kinder aus Ihren heutigen Gruppen.</p>\n");
            }

            WriteLiteral("\n        <div class=\"ops-result-list\" data-kinderfinder-results>\n");
             foreach (var i in Model.Hits)
            {

                WriteLiteral("                <a class=\"ops-result-card\"");
                BeginWriteAttribute("href", " href=\"", 1804, "\"", 1845, 3);
WriteAttributeValue("", 1811, pathBase, 1811, 11, false);

                WriteAttributeValue("", 1822, "/kind?id=", 1822, 9, true);
WriteAttributeValue("", 1831, i.StudentId, 1831, 14, false);

                EndWriteAttribute();
                WriteLiteral(">\n                    <div>\n                        <strong>");
                           Write(i.StudentName);

                WriteLiteral("</strong>\n                        <span>");
                         Write(i.SchoolClass);

                WriteLiteral(" · ");
                                        Write(i.TodayOfferings);

                WriteLiteral("</span>\n                    </div>\n                    <span");
                BeginWriteAttribute("class", " class=\"", 2060, "\"", 2101, 2);
                WriteAttributeValue("", 2068, "badge", 2068, 5, true);
WriteAttributeValue(" ", 2073, StatusClass(i.StatusKey), 2074, 27, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                                     Write(i.StatusLabel);

                WriteLiteral("</span>\n                </a>\n");
            }

             if (Model.Hits.Count == 0)
            {

                WriteLiteral("                <p class=\"panel-subtitle\">Keine Kinder gefunden. Bitte Suche kürzen oder Klasse prüfen.</p>\n");
            }

            WriteLiteral("        </div>\n    </section>\n</main>\n\n");
        }
        #pragma warning restore 1998
     
    private static string StatusClass(string key) => key switch
    {
        "anwesend" => "green",
        "abwesend" => "red",
        "abgeholt" => "orange",
        _ => ""
    };

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<VALRELIO.Dashboard.Service.Models.ChildSearchResultViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
