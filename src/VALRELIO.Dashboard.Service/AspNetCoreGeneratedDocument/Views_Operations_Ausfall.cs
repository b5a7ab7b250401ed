/*
 * Renders the staff page for reporting a cancelled activity as a three-step wizard. All steps,
 * panes and buttons are written up front, and only the first step and pane are marked active.
 * ExecuteAsync writes the markup in document order: a header with the school name, data date,
 * offering count and send readiness; a select with one option per offering; a date field preset to
 * today; an optional note; an empty recipients table; and the send pane with its conditional
 * alerts. Each option element goes through the option tag helper in a begin, configure, run,
 * write, end sequence on a shared execution context.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 2 "/Views/Operations/Ausfall.cshtml"
using VALRELIO.Dashboard.Service.Models;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Operations/Ausfall.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Operations_Ausfall : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<CancellationPageViewModel>
    {
        /// <summary>
        /// Shared by every render of the placeholder option: a value attribute holding an empty
        /// string in double quotes, so choosing "Bitte wählen" leaves the selection value empty.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the option element being processed. Each Begin replaces it and the
        /// matching End restores it, so the two calls must stay paired.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Scratch buffer that receives each attribute value captured between
        /// BeginWriteTagHelperAttribute and EndWriteTagHelperAttribute before the value is handed
        /// on.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first use and then reused for the whole render. It receives the page's
        /// writing-scope callbacks, so an option's child content is buffered instead of going
        /// straight to the response.
        /// </summary>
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
        /// <summary>
        /// Reassigned to a fresh instance for every option element; after the loop it refers only
        /// to the last one.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        /// <summary>
        /// Runs every tag helper added to an execution context and fills that context's output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in one pass. The only branching is the per-offering loop and the
        /// two alerts in the send pane, so all three wizard panes are always present in the markup.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 4 "/Views/Operations/Ausfall.cshtml"
  
    // Sets the page title entry in ViewData before any markup is written.
    ViewData["Title"] = "Ausfall melden";
    // PathString.ToString gives an empty string when the app runs at the site root and the prefix
    // otherwise. The value is emitted as data-path-base on the wizard section.
    var pathBase = Context.Request.PathBase.ToString();

#line default
#line hidden
#nullable disable

            WriteLiteral("\n<main class=\"shell ops-page\">\n    <section class=\"hero compact-hero\">\n        <div class=\"hero-main\">\n            <div class=\"school-mark\"><span class=\"school-icon\">GTP</span> ");
#nullable restore
#line 16 "/Views/Operations/Ausfall.cshtml"
                                                                      Write(Model.SchoolName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n            <h1>Ausfall melden</h1>\n            <p>In drei Schritten: Angebot wählen, Empfänger prüfen, Eltern informieren. Plus- und Minusstunden kennt der Ganztagsplaner – hier geht es nur um die Elternnachricht.</p>\n        </div>\n        <aside class=\"hero-side\">\n            <div>\n                <div class=\"date\">");
#nullable restore
#line 22 "/Views/Operations/Ausfall.cshtml"
                            // The pattern gives the full weekday name, a two-digit day, the full
                            // month name and a four-digit year, with names from the current
                            // culture.
                            Write(Model.DataTimestamp.ToString("dddd, dd. MMMM yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                <div class=\"big-number\">");
#nullable restore
#line 23 "/Views/Operations/Ausfall.cshtml"
                                   // Shows how many offerings the model holds. The page does no
                                   // filtering, so this number always equals the number of
                                   // non-placeholder options in the select.
                                   Write(Model.Offerings.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                <div class=\"label\">Angebote mit Kindern</div>\n            </div>\n            <div class=\"status-line\">\n                <span>");
#nullable restore
#line 26 "/Views/Operations/Ausfall.cshtml"
                 // CanSend changes only this status text; the send button below is written the
                 // same way in both cases.
                 Write(Model.CanSend ? "Bereit zum Senden" : "Bitte zuerst anmelden");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n            </div>\n        </aside>\n    </section>\n\n    <section class=\"panel planning-panel\" id=\"ausfall-wizard\" data-path-base=\"");
#nullable restore
#line 31 "/Views/Operations/Ausfall.cshtml"
                                                                        Write(pathBase);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n        <ol class=\"wizard-steps\" aria-label=\"Fortschritt\">\n            <li class=\"active\" data-step=\"0\"><span class=\"step-index\">1</span><span class=\"step-label\">Angebot</span></li>\n            <li data-step=\"1\"><span class=\"step-index\">2</span><span class=\"step-label\">Empfänger</span></li>\n            <li data-step=\"2\"><span class=\"step-index\">3</span><span class=\"step-label\">Senden</span></li>\n        </ol>\n\n        <div class=\"wizard-pane active\" data-pane=\"0\">\n            <label class=\"field\">\n                <span>Ausfallendes Angebot</span>\n                <select id=\"ausfall-offering\" class=\"js-combobox\" data-placeholder=\"Kürzel oder Namen tippen…\">\n                    ");
            // The placeholder option is rendered before the loop, so it always heads the list,
            // even when there are no offerings. Its prompt text is its child content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1f5ad4193f15b9880c25ff80ed253dd9aa063b595e0a69e39331b23aa9d622e86700", async() => {
                WriteLiteral("Bitte wählen");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // Both the tag helper's Value and the attribute list receive the empty value, so the
            // rendered option keeps an empty value attribute.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // After the run, content is filled from the buffered child content only if no tag
            // helper replaced it. Then the output is written and the scope is closed with End.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
#nullable restore
#line 38 "/Views/Operations/Ausfall.cshtml"
                     foreach (var offering in Model.Offerings)
                    {
                        // Builds the detail text for the option. A count of 1 gives "1 Kind"; any
                        // other count, including 0, gives the plural, such as "3 Kinder".
                        var detail = offering.ParticipantCount == 1 ? "1 Kind" : $"{offering.ParticipantCount} Kinder";
                        // The missing-address note is appended only for a positive count. For 12
                        // children with 2 lacking an address, the text becomes "12 Kinder · 2 ohne
                        // E-Mail".
                        if (offering.MissingEmailCount > 0)
                        {
                            detail += $" · {offering.MissingEmailCount} ohne E-Mail";
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        ");
            // One option per offering, with the offering label as its visible text, encoded by
            // Write.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1f5ad4193f15b9880c25ff80ed253dd9aa063b595e0a69e39331b23aa9d622e88466", async() => {
#nullable restore
#line 45 "/Views/Operations/Ausfall.cshtml"
                                                          Write(offering.Label);

#line default
#line hidden
#nullable disable
            }
            );
            // Each option gets its own tag helper instance because its Value differs per offering.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // Writes between BeginWriteTagHelperAttribute and EndWriteTagHelperAttribute go into a
            // buffer rather than the page. The captured offering id becomes the option's Value and
            // is also recorded as its value attribute.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 45 "/Views/Operations/Ausfall.cshtml"
                                                                WriteLiteral(offering.OfferingId);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // The label is captured with Write, which encodes it, and then wrapped in Html.Raw
            // when added, so data-label is not encoded a second time.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 46 "/Views/Operations/Ausfall.cshtml"
                                                                      Write(offering.Label);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("data-label", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // The detail text takes the same capture-then-Raw path into data-detail and is encoded
            // exactly once.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 47 "/Views/Operations/Ausfall.cshtml"
                                                                       Write(detail);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("data-detail", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Same run, fill, write and End sequence as for the placeholder. Skipping End would
            // leave the scope one level too deep for the next option.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
#nullable restore
#line 48 "/Views/Operations/Ausfall.cshtml"
                    } // foreach offering

#line default
#line hidden
#nullable disable

            WriteLiteral(@"                </select>
            </label>
            <label class=""field"">
                <span>Datum</span>
                <input id=""ausfall-date"" type=""date""");
            // Date inputs accept only yyyy-MM-dd, so today's server-local date is formatted that
            // way to preselect it. The value is encoded as an ordinary attribute value.
            BeginWriteAttribute("value", " value=\"", 2562, "\"", 2608, 1);
#nullable restore
#line 52 "/Views/Operations/Ausfall.cshtml"
WriteAttributeValue("", 2570, DateTime.Today.ToString("yyyy-MM-dd"), 2570, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The recipients pane starts without the active class, and its table body is written
            // empty; this page adds no recipient rows. The 500-character limit on the note is
            // enforced only in the browser.
            WriteLiteral(@" />
            </label>
            <label class=""field"">
                <span>Hinweis an die Eltern (optional)</span>
                <textarea id=""ausfall-info"" rows=""3"" maxlength=""500"" placeholder=""z. B. Ersatz: Hausaufgabenbetreuung in Raum 12""></textarea>
            </label>
        </div>

        <div class=""wizard-pane"" data-pane=""1"">
            <p class=""muted"" id=""ausfall-date-hint""></p>
            <div class=""live-search-bar live-search-bar--toolbar"" style=""padding:0 0 16px"">
                <label class=""weekly-search"">
                    <span>Empfänger suchen</span>
                    <input type=""search"" id=""ausfall-recipient-search"" placeholder=""Name, Klasse oder E-Mail"" autocomplete=""off"" />
                </label>
                <p class=""live-search-hint"">Ab drei Zeichen filtert die Liste von selbst.</p>
            </div>
            <div class=""table-wrap"">
                <table class=""ops-table"" id=""ausfall-recipients"">
                    <thead><tr><th>Kind</th><th>Klasse</th");
            WriteLiteral("><th>E-Mail</th><th>Status</th></tr></thead>\n                    <tbody></tbody>\n                </table>\n            </div>\n        </div>\n\n        <div class=\"wizard-pane\" data-pane=\"2\">\n");
#nullable restore
#line 78 "/Views/Operations/Ausfall.cshtml"
             // The SMTP hint box is written only when the hint has visible text; null, empty and
             // whitespace-only hints produce nothing.
             if (!string.IsNullOrWhiteSpace(Model.SmtpHint))
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <div class=\"ops-alert\">");
#nullable restore
#line 80 "/Views/Operations/Ausfall.cshtml"
                                   Write(Model.SmtpHint);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 81 "/Views/Operations/Ausfall.cshtml"
            }

#line default
#line hidden
#nullable disable

#nullable restore
#line 82 "/Views/Operations/Ausfall.cshtml"
             // The test-mode notice depends only on TestMode, not on the SMTP hint, so both alerts
             // can appear together.
             if (Model.TestMode)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <div class=\"ops-alert\">Testmodus: Nachrichten gehen nicht an die Eltern, sondern an die Test-Adresse.</div>\n");
#nullable restore
#line 85 "/Views/Operations/Ausfall.cshtml"
            }

#line default
#line hidden
#nullable disable

            // Initial state: Back is disabled, Next is shown and Send is hidden. The result
            // paragraph, error paragraph and loading overlay all start hidden.
            WriteLiteral("            <p class=\"muted\" id=\"ausfall-summary\">Bitte zuerst Angebot und Empfänger prüfen.</p>\n            <p id=\"ausfall-result\" class=\"form-error\" hidden></p>\n        </div>\n\n        <p id=\"ausfall-error\" class=\"form-error\" role=\"alert\" hidden></p>\n        <div class=\"wizard-nav\">\n            <button type=\"button\" class=\"button\" id=\"ausfall-back\" disabled>Zurück</button>\n            <button type=\"button\" class=\"button primary\" id=\"ausfall-next\">Weiter</button>\n            <button type=\"button\" class=\"button primary\" id=\"ausfall-send\" hidden>E-Mails senden</button>\n        </div>\n        <div id=\"ausfall-loading\" class=\"wizard-loading\" hidden>\n            <div class=\"wizard-loading-card\">\n                <span class=\"spinner\" aria-hidden=\"true\"></span>\n                <span>Bitte warten…</span>\n            </div>\n        </div>\n        ");
#nullable restore
#line 100 "/Views/Operations/Ausfall.cshtml"
   // Writes the hidden antiforgery field inside the wizard section; no form element surrounds it
   // on this page.
   Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral("\n    </section>\n</main>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the Razor page activator before ExecuteAsync runs; Html is typed to the page
        /// model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<CancellationPageViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
