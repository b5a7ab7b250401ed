/*
 * Renders the care-notes page as HTML from an AttendanceNotesHistoryViewModel, writing fixed
 * markup and model values in document order inside one ExecuteAsync call. A header shows the
 * school name, the date range, the row count and the data time. The page then takes one of two
 * branches on DatabaseAvailable: a notice, or a GET form for choosing the range followed by either
 * an empty-range notice or a table of notes. The form goes through FormTagHelper, using the lazily
 * built scope manager and the shared execution-context field between Begin and End.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #line 1 "/app/GTP.Dashboard.Service/Views/_ViewImports.cshtml"
using VALRELIO.Dashboard.Service;

#line default
#line hidden
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    
    #line 3 "/app/GTP.Dashboard.Service/Views/_ViewImports.cshtml"
using VALRELIO.Dashboard.Service.Models;

#line default
#line hidden
#nullable restore
    /// <summary>
    /// The Identifier metadata registers this page under the view path
    /// /Views/Dashboard/Notes.cshtml, which is the key the Razor view engine uses to find it when
    /// the Notes view is requested.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Views/Dashboard/Notes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Dashboard_Notes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<VALRELIO.Dashboard.Service.Models.AttendanceNotesHistoryViewModel>
    {
        /// <summary>
        /// These three attributes are static and immutable, so every render of the form reuses the
        /// same instances; only the class attribute is passed through unchanged as plain HTML.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("stats-period-form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Because the form method is get, the submitted von and bis inputs reach the Notes action
        /// as query-string values, and FormTagHelper by default adds no antiforgery token for GET
        /// forms.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Notes", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the tag helper context between a Begin and its matching End; End reassigns it to
        /// the enclosing context, which on this page is none.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = null!;
        private string __tagHelperStringValueBuffer = null!;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null!;
        /// <summary>
        /// The scope manager is created on first use and then kept for the rest of this page
        /// instance; its two callbacks open and close a separate writing buffer, so a tag helper's
        /// child content is captured instead of going straight to the response.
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
        /// Both tag helper fields are reassigned through CreateTagHelper on every render, so no
        /// helper state carries over between requests.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = null!;
        #pragma warning disable 1998
        /// <summary>
        /// Every Write of a model value HTML-encodes it, while WriteLiteral emits markup unchanged.
        /// That is why user-entered names and notes below cannot inject markup.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (2, 1) - (5, 1) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                                   
// Puts the page title into ViewData under the key Title; this page never reads it back itself.
ViewData["Title"] = "Bemerkungen";


#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<main class=\"shell\">\r\n    <section class=\"hero compact-hero\">\r\n        <div class=\"hero-main\">\r\n            <div class=\"school-mark\">\r\n                <span class=\"school-icon\">GTP</span>\r\n                ");
#nullable restore
#line (13, 17) - (13, 33) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            Write(Model.SchoolName);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n            </div>\r\n            <h1>Tages-Bemerkungen</h1>\r\n            <p>\r\n                Bemerkungen der Betreuungskräfte zu einzelnen Kindern (Klassenbuch),\r\n                z. B. „Vorfall auf dem Hof“ oder „früher abgeholt durch Oma“.\r\n                Bemerkungen werden bei der nächtlichen Archivierung dauerhaft gesichert.\r\n            </p>\r\n        </div>\r\n        <aside class=\"hero-side\" aria-label=\"Bemerkungs-Kennzahlen\">\r\n            <div>\r\n                <div class=\"date\">");
#nullable restore
#line (21, 35) - (21, 59) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            // dd.MM.yyyy always gives two-digit day and month and a four-digit year. The dots are
            // literal characters in a .NET custom format, so the current culture does not change
            // them.
            Write(Model.FromDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" – ");
#nullable restore
#line (21, 64) - (21, 86) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            Write(Model.ToDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                <div class=\"big-number\">");
#nullable restore
#line (22, 43) - (22, 61) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            // Rows is read here before the DatabaseAvailable check, so the model must supply a
            // non-null Rows even when the database cannot be reached, or rendering fails with a
            // NullReferenceException.
            Write(Model.Rows.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                <div class=""label"">Bemerkungen im Zeitraum</div>
            </div>
            <div class=""status-line"">
                <span>
                    <span class=""status-dot"" aria-hidden=""true""></span>
                    Datenstand ");
#nullable restore
#line (27, 31) - (27, 61) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            // HH:mm is a 24-hour clock, so a timestamp at five past two in the afternoon renders
            // as Datenstand 14:05 Uhr.
            Write(Model.DataTimestamp.ToString("HH:mm"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" Uhr\r\n                </span>\r\n            </div>\r\n        </aside>\r\n    </section>\r\n\r\n");
#nullable restore
#line (31, 6) - (31, 43) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            // When the database is unavailable, only the notice is written; the range form, the
            // table and the empty-state panel are all skipped, but the header and footer still
            // render.
            if (!Model.DatabaseAvailable)
            {

#line default
#line hidden
#nullable disable
                WriteLiteral(@"        <section class=""panel"">
            <div class=""panel-header"">
                <div>
                    <div class=""panel-kicker"">Hinweis</div>
                    <h2>Datenbank nicht erreichbar</h2>
                    <p class=""panel-subtitle"">
                        Die GTP-Datenbank ist aktuell nicht erreichbar oder nicht konfiguriert.
                        Bitte prüfen Sie den Datenbankpfad in der Dashboard-Konfiguration.
                    </p>
                </div>
            </div>
        </section>
");
#nullable restore
#line (45, 7) - (60, 6) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
                WriteLiteral(@"        <section class=""panel"">
            <div class=""panel-header"">
                <div>
                    <div class=""panel-kicker"">Zeitraum</div>
                    <h2>Zeitraum wählen</h2>
                    <p class=""panel-subtitle"">
                        Standard sind die letzten 4 Wochen. Archivierte Bemerkungen liegen höchstens
                        für die konfigurierte Aufbewahrungsdauer vor.
                    </p>
                </div>
            </div>
            ");
            // Begin opens a form scope keyed by this element's identifier string. The async lambda
            // is the form's child content, and it runs only when that content is requested, either
            // by a tag helper or by the unmodified-content check after RunAsync.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "68a5e4773c0bddf75678b83c187ad88b62bab3a72e81d7891ba05f87e83d839e8463", async() => {
                WriteLiteral(@"
                <label>
                    <span>Von</span>
                    <input type=""date"" name=""von""");
                // The HTML date input requires its value in yyyy-MM-dd form, which is why this
                // attribute uses a different format from the dd.MM.yyyy display text; a day-first
                // value would leave the field empty in the browser.
                BeginWriteAttribute("value", " value=\"", 2623, "\"", 2669, 1);
#nullable restore
#line (76, 52) - (76, 90) 47 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                WriteAttributeValue("", 2631, Model.FromDate.ToString("yyyy-MM-dd"), 2631, 38, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("max", " max=\"", 2670, "\"", 2714, 1);
#nullable restore
#line (76, 97) - (76, 143) 47 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                // max is today's date by the server's local clock, not the visitor's. The browser
                // uses it to stop future dates in the picker, but a hand-edited query string can
                // still send a later date.
                WriteAttributeValue("", 2676, System.DateTime.Today.ToString("yyyy-MM-dd"), 2676, 38, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" />
                </label>
                <label>
                    <span>Bis</span>
                    <input type=""date"" name=""bis""");
                // The bis field mirrors von: the model's end date in yyyy-MM-dd so the input is
                // prefilled, and the same server-local max.
                BeginWriteAttribute("value", " value=\"", 2858, "\"", 2902, 1);
#nullable restore
#line (80, 50) - (80, 86) 47 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                WriteAttributeValue("", 2866, Model.ToDate.ToString("yyyy-MM-dd"), 2866, 36, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("max", " max=\"", 2903, "\"", 2947, 1);
#nullable restore
#line (80, 93) - (80, 139) 47 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                WriteAttributeValue("", 2909, System.DateTime.Today.ToString("yyyy-MM-dd"), 2909, 38, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n                </label>\r\n                <button class=\"button primary\" type=\"submit\">Anzeigen</button>\r\n            ");
            }
            );
            // Each helper is added to the context in this order, and RunAsync later processes them
            // in the order of the context's list.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // RenderAtEndOfFormTagHelper writes content that other helpers queued for the end of
            // the form, just before the closing tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Each bound value is both assigned to the helper property and recorded as a tag
            // helper attribute, so the helper sees the value and the output keeps track of the
            // attribute.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // Action is set without a controller, so FormTagHelper builds the URL for the Notes
            // action on the controller of the current request.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Action = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // Runs each helper's processing step; FormTagHelper here sets the form's action URL
            // from routing and writes method="get".
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the child lambda is executed now, so the von and
            // bis inputs are written into the form's content buffer.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End closes this form scope and returns the enclosing context, which resets the
            // shared field for any later tag helper on the page.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n        </section>\r\n");
#nullable restore
#line (86, 7) - (102, 6) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            // With zero rows, only the notice naming the chosen range is written; no table and no
            // search box appear.
            if (Model.Rows.Count == 0)
            {

#line default
#line hidden
#nullable disable
                WriteLiteral(@"            <section class=""panel"">
                <div class=""panel-header"">
                    <div>
                        <div class=""panel-kicker"">Hinweis</div>
                        <h2>Keine Bemerkungen im gewählten Zeitraum</h2>
                        <p class=""panel-subtitle"">
                            Für den Zeitraum ");
#nullable restore
#line (94, 45) - (94, 69) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                Write(Model.FromDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
                WriteLiteral(" bis ");
#nullable restore
#line (94, 74) - (94, 96) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                Write(Model.ToDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"
                            liegen keine Bemerkungen vor. Bemerkungen werden auf der Anwesenheitsseite erfasst.
                        </p>
                    </div>
                </div>
            </section>
");
#nullable restore
#line (103, 13) - (148, 6) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
                // The data-live-filter, data-live-filter-input and data-live-filter-item
                // attributes are markers for client-side filtering script; the server writes every
                // row regardless of any search text.
                WriteLiteral(@"            <section class=""panel"" data-live-filter>
                <div class=""panel-header"">
                    <div>
                        <div class=""panel-kicker"">Historie</div>
                        <h2>Bemerkungen (");
#nullable restore
#line (107, 41) - (107, 59) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                Write(Model.Rows.Count);

#line default
#line hidden
#nullable disable
                WriteLiteral(@")</h2>
                        <p class=""panel-subtitle"">
                            Neueste zuerst. Der Erfasser ist der zum Zeitpunkt der Eingabe angemeldete
                            Dashboard-Benutzer bzw. „Gast“.
                        </p>
                    </div>
                </div>
                <div class=""live-search-bar"">
                    <label class=""weekly-search"">
                        <span>Suche</span>
                        <input type=""search"" data-live-filter-input placeholder=""Kind, Klasse, Bemerkung oder Erfasser"" autocomplete=""off"" />
                    </label>
                    <p class=""live-search-hint"">Ab drei Zeichen filtert die Liste von selbst.</p>
                </div>
                <div class=""table-wrap"">
                    <table>
                        <thead>
                            <tr>
                                <th>Datum</th>
                                <th>Kind</th>
                                <th>Klasse</th>
                                <th>Bemerkung</th>
                                <th>Erfasst von</th>
                            </tr>
                        </thead>
                        <tbody>
");
#nullable restore
#line (132, 13) - (138, 14) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    // Rows are written in the model's order without sorting here, so the
                    // newest-first order stated on the page depends entirely on how the model
                    // built Rows.
                    foreach (var h in Model.Rows)
                    {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                <tr data-live-filter-item data-search=\"");
#nullable restore
#line (133, 79) - (133, 137) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                // The data-search value joins student name, class, note and author with single
                // spaces; a null part becomes empty text, leaving two adjacent spaces. Because
                // Write encodes the whole string, a double quote in a note is escaped and cannot
                // end the attribute early.
                Write($"{h.StudentName} {h.SchoolClass} {h.Note} {h.RecordedBy}");

#line default
#line hidden
#nullable disable
                WriteLiteral("\">\r\n                                    <td>");
#nullable restore
#line (134, 41) - (134, 66) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    // Each row's date uses the same dd.MM.yyyy form as the range header above.
                    Write(h.Date.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</td>\r\n                                    <td class=\"name-cell\"><strong>");
#nullable restore
#line (135, 69) - (135, 89) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    Write(h.StudentName);

#line default
#line hidden
#nullable disable
                WriteLiteral("</strong></td>\r\n                                    <td>");
#nullable restore
#line (136, 41) - (136, 58) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    Write(h.SchoolClass);

#line default
#line hidden
#nullable disable
                WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line (137, 41) - (137, 52) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    Write(h.Note);

#line default
#line hidden
#nullable disable
                WriteLiteral("</td>\r\n                                    <td>\r\n                                        ");
#nullable restore
#line (139, 41) - (139, 57) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    // The author name is always written; the recording time follows only when it
                    // has visible text.
                    Write(h.RecordedBy);

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n");
#nullable restore
#line (140, 41) - (140, 79) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    // A null, empty or whitespace-only RecordedAtLabel skips the small element
                    // entirely, so no empty parentheses appear.
                    if (!string.IsNullOrWhiteSpace(h.RecordedAtLabel))
                    {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                            <small>(");
#nullable restore
#line (141, 64) - (141, 85) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    Write(h.RecordedAtLabel);

#line default
#line hidden
#nullable disable
                WriteLiteral(")</small>\r\n");
#nullable restore
#line (142, 41) - (142, 50) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    }

#line default
#line hidden
#nullable disable
                WriteLiteral("                                    </td>\r\n                                </tr>\r\n");
#nullable restore
#line (144, 33) - (144, 40) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
                    }

#line default
#line hidden
#nullable disable
                // Closes the table and the filter section opened before the loop; this is reached
                // even though the loop might write no rows only when Rows is non-empty, as the
                // earlier branch guarantees.
                WriteLiteral("                        </tbody>\r\n                    </table>\r\n                </div>\r\n            </section>\r\n");
#nullable restore
#line (148, 15) - (149, 6) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line (149, 7) - (164, 6) 1 "/app/GTP.Dashboard.Service/Views/Dashboard/Notes.cshtml"
            }

#line default
#line hidden
#nullable disable
            // The footer and the closing main tag are written after both branches, so every
            // outcome yields a complete page.
            WriteLiteral(@"
    <footer class=""footer"">
        Internes GTP Kollegiums-Dashboard · Tages-Bemerkungen aus Anwesenheitserfassung und Archiv.
    </footer>
</main>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These injected properties are filled by the view activator before ExecuteAsync runs; the
        /// defaults only satisfy nullable analysis.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html is typed to the page model, so its expression helpers would resolve against
        /// AttendanceNotesHistoryViewModel.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<VALRELIO.Dashboard.Service.Models.AttendanceNotesHistoryViewModel> Html { get; private set; } = default!;
        /// <summary>
        /// One runner per page instance, created with the page, executes every tag helper context
        /// this page opens.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
    }
}
#pragma warning restore 1591
