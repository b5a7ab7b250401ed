/*
 * Renders the page for codes and parent e-mails: a header and counters from the model, four view
 * chips carrying the same counts, a search box, and a table that always contains every child. Each
 * row carries a data-search text and two 0/1 flags for a missing code and a missing e-mail, so
 * views can be narrowed by attributes without another request. Each child's name links to a detail
 * page built from the request path base and the student id. The code and e-mail cells fall back to
 * a "fehlt" hint when the value is absent.
 */
namespace AspNetCoreGeneratedDocument
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 1 "/Views/Operations/Codes.cshtml"
using VALRELIO.Dashboard.Service.Models;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Operations/Codes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Operations_Codes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<CodesHealthViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// One pass over the model; the only branches are per child and decide how the code and
        /// e-mail cells are written.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 3 "/Views/Operations/Codes.cshtml"
  
    // Sets the page title entry in ViewData before output starts.
    ViewData["Title"] = "Codes und E-Mails";
    // Empty when the app runs at the site root, otherwise the path prefix. It is prepended to
    // every child link so the links stay inside the app when it is hosted under a sub-path.
    var pathBase = Context.Request.PathBase.ToString();

#line default
#line hidden
#nullable disable

            WriteLiteral("\n<main class=\"shell ops-page\" data-codes-page>\n    <section class=\"hero compact-hero\">\n        <div class=\"hero-main\">\n            <div class=\"school-mark\"><span class=\"school-icon\">GTP</span> ");
#nullable restore
#line 12 "/Views/Operations/Codes.cshtml"
                                                                      Write(Model.SchoolName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n            <h1>Codes und Eltern-E-Mails</h1>\n            <p>Online-Codes nachschlagen und fehlende Angaben im Sekretariat nachfassen.</p>\n        </div>\n        <aside class=\"hero-side\">\n            <div>\n                <div class=\"date\">");
#nullable restore
#line 18 "/Views/Operations/Codes.cshtml"
                            // Full weekday and month names in the current culture, a two-digit day
                            // and a four-digit year.
                            Write(Model.DataTimestamp.ToString("dddd, dd. MMMM yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                <div class=\"big-number\">");
#nullable restore
#line 19 "/Views/Operations/Codes.cshtml"
                                   // The missing-e-mail count is written three times, in the
                                   // header, a counter and a chip, and all three read one
                                   // property.
                                   Write(Model.MissingEmailCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                <div class=\"label\">ohne Eltern-E-Mail</div>\n            </div>\n        </aside>\n    </section>\n\n    <section class=\"ops-kpi-grid\">\n        <article class=\"ops-kpi\"><span class=\"ops-kpi-label\">Kinder</span><strong>");
#nullable restore
#line 25 "/Views/Operations/Codes.cshtml"
                                                                       // The counters show model totals directly; the page
                                                                       // does not derive them from AllChildren.
                                                                       Write(Model.ChildrenTotal);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n        <article class=\"ops-kpi warn\"><span class=\"ops-kpi-label\">Ohne Code</span><strong>");
#nullable restore
#line 26 "/Views/Operations/Codes.cshtml"
                                                                        Write(Model.MissingCodeCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n        <article class=\"ops-kpi warn\"><span class=\"ops-kpi-label\">Ohne E-Mail</span><strong>");
#nullable restore
#line 27 "/Views/Operations/Codes.cshtml"
                                                                         Write(Model.MissingEmailCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></article>\n        <article class=\"ops-kpi danger\"><span class=\"ops-kpi-label\">Beides fehlt</span><strong>");
#nullable restore
#line 28 "/Views/Operations/Codes.cshtml"
                                                                             Write(Model.BothMissingCount);

#line default
#line hidden
#nullable disable
            // Each chip carries a data-codes-chip key (all, code, email or both) and a
            // data-codes-title. Only "all" starts active, and its title matches the initial
            // heading "Alle Kinder".
            WriteLiteral("</strong></article>\n    </section>\n\n    <section class=\"panel no-print\">\n        <div class=\"panel-header\">\n            <div>\n                <div class=\"panel-kicker\">Suche</div>\n                <h2>Kinder finden</h2>\n                <p class=\"panel-subtitle\">Ab drei Zeichen filtert die Liste von selbst – Name, Klasse, Code oder E-Mail.</p>\n            </div>\n        </div>\n        <div class=\"weekly-toolbar\" style=\"padding-top:0\">\n            <div>\n                <h3>Ansicht</h3>\n                <div class=\"chip-row\" data-codes-chips>\n                    <button type=\"button\" class=\"choice-chip active\" data-codes-chip=\"all\" data-codes-title=\"Alle Kinder\">Alle Kinder <span class=\"mini-count\">");
#nullable restore
#line 39 "/Views/Operations/Codes.cshtml"
                                                                                                                                                                                                                                                                    Write(Model.ChildrenTotal);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></button>\n                    <button type=\"button\" class=\"choice-chip\" data-codes-chip=\"code\" data-codes-title=\"Ohne Online-Code\">Ohne Code <span class=\"mini-count\">");
#nullable restore
#line 40 "/Views/Operations/Codes.cshtml"
                                                                                                                                                                                                                                                               Write(Model.MissingCodeCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></button>\n                    <button type=\"button\" class=\"choice-chip\" data-codes-chip=\"email\" data-codes-title=\"Ohne Eltern-E-Mail\">Ohne E-Mail <span class=\"mini-count\">");
#nullable restore
#line 41 "/Views/Operations/Codes.cshtml"
                                                                                                                                                                                                                                                             Write(Model.MissingEmailCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></button>\n                    <button type=\"button\" class=\"choice-chip\" data-codes-chip=\"both\" data-codes-title=\"Code und E-Mail fehlen\">Beides fehlt <span class=\"mini-count\">");
#nullable restore
#line 42 "/Views/Operations/Codes.cshtml"
                                                                                                                                                                                                                                                               Write(Model.BothMissingCount);

#line default
#line hidden
#nullable disable
            // The no-match paragraph starts hidden and the table starts visible, and the heading
            // starts as "Alle Kinder". All three are written in this initial state on every
            // render.
            WriteLiteral(@"</span></button>
                </div>
            </div>
            <label class=""weekly-search"">
                <span>Suche</span>
                <input type=""search"" id=""codesSearch"" placeholder=""Name, Klasse, Code oder E-Mail"" autocomplete=""off"" />
            </label>
        </div>
    </section>

    <section class=""panel"">
        <div class=""panel-header"">
            <div>
                <div class=""panel-kicker"">Codes</div>
                <h2 id=""codesHeading"">Alle Kinder</h2>
            </div>
        </div>
        <p class=""panel-subtitle"" id=""codesEmpty"" hidden style=""padding:0 28px 28px"">Keine Kinder passen zur Suche. Bitte kürzer oder anders tippen.</p>
        <div class=""table-wrap"" id=""codesTableWrap"" style=""padding:0 24px 24px"">
            <table id=""codesTable"">
                <thead><tr><th>Kind</th><th>Klasse</th><th>Code</th><th>E-Mail</th></tr></thead>
                <tbody>
");
#nullable restore
#line 63 "/Views/Operations/Codes.cshtml"
                     // Every child is rendered regardless of the active chip; narrowing is left to
                     // the row attributes.
                     foreach (var c in Model.AllChildren)
                    {
                        // The search text joins name, class, code and e-mail with spaces. Null
                        // parts become empty, so a child without a code gets two adjacent spaces.
                        var serverSearch = $"{c.StudentName} {c.SchoolClass} {c.Code} {c.Email}";

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <tr data-codes-row\n                        data-search=\"");
#nullable restore
#line 66 "/Views/Operations/Codes.cshtml"
                                Write(serverSearch);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                        data-missing-code=\"");
#nullable restore
#line 67 "/Views/Operations/Codes.cshtml"
                                     // The flags follow HasCode and HasEmail: "1" when the value
                                     // is missing, "0" otherwise. A child lacking both gets "1"
                                     // twice, which is what the "both" view selects.
                                     Write(c.HasCode ? "0" : "1");

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\n                        data-missing-email=\"");
#nullable restore
#line 68 "/Views/Operations/Codes.cshtml"
                                      Write(c.HasEmail ? "0" : "1");

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n                        <td><a");
            // The link is path base + "/kind?id=" + student id. With base "/app" and id 42 it
            // becomes "/app/kind?id=42"; with an empty base it is "/kind?id=42". Both dynamic
            // parts are HTML-encoded as attribute values.
            BeginWriteAttribute("href", " href=\"", 4051, "\"", 4092, 3);
#nullable restore
#line 69 "/Views/Operations/Codes.cshtml"
WriteAttributeValue("", 4058, pathBase, 4058, 11, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4069, "/kind?id=", 4069, 9, true);
#nullable restore
#line 69 "/Views/Operations/Codes.cshtml"
WriteAttributeValue("", 4078, c.StudentId, 4078, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 69 "/Views/Operations/Codes.cshtml"
                                                                                Write(c.StudentName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></td>\n                        <td>");
#nullable restore
#line 70 "/Views/Operations/Codes.cshtml"
                       Write(c.SchoolClass);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                        <td>\n");
#nullable restore
#line 72 "/Views/Operations/Codes.cshtml"
                             // The code cell has three cases. A non-blank CodeUrl gives a link
                             // opening in a new tab with the code as its text. Otherwise a
                             // non-blank Code is written as plain text. Otherwise the "fehlt" hint
                             // appears. A CodeUrl with a blank Code yields a link with no visible
                             // text.
                             if (!string.IsNullOrWhiteSpace(c.CodeUrl))
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <a class=\"ops-code-link\"");
            BeginWriteAttribute("href", " href=\"", 4359, "\"", 4378, 1);
#nullable restore
#line 74 "/Views/Operations/Codes.cshtml"
WriteAttributeValue("", 4366, c.CodeUrl, 4366, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // rel="noopener" keeps the opened tab from reaching this page through window.opener.
            WriteLiteral(" target=\"_blank\" rel=\"noopener\">");
#nullable restore
#line 74 "/Views/Operations/Codes.cshtml"
                                                                                                       Write(c.Code);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n");
#nullable restore
#line 75 "/Views/Operations/Codes.cshtml"
                            }
                            else if (!string.IsNullOrWhiteSpace(c.Code))
                            {

#line default
#line hidden
#nullable disable
#nullable restore
#line 77 "/Views/Operations/Codes.cshtml"
                           // Plain-text code for children who have a code but no code URL, encoded
                           // by Write.
                           Write(c.Code);

#line default
#line hidden
#nullable disable
#nullable restore
#line 77 "/Views/Operations/Codes.cshtml"
                                       
                            }
                            else
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span class=\"ops-hint\">fehlt</span>\n");
#nullable restore
#line 81 "/Views/Operations/Codes.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </td>\n                        <td>\n");
#nullable restore
#line 84 "/Views/Operations/Codes.cshtml"
                             // The address is written only when HasEmail is true and the string
                             // has visible text; every other case shows the hint. When HasEmail is
                             // true but the address is blank, the hint appears while the row's
                             // data-missing-email flag, which follows HasEmail alone, stays "0".
                             if (c.HasEmail && !string.IsNullOrWhiteSpace(c.Email))
                            {
#line default
#line hidden
#nullable disable
#nullable restore
#line 85 "/Views/Operations/Codes.cshtml"
                           // Write HTML-encodes the address.
                           Write(c.Email);

#line default
#line hidden
#nullable disable
#nullable restore
#line 85 "/Views/Operations/Codes.cshtml"
                                      
                            }
                            else
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span class=\"ops-hint\">fehlt</span>\n");
#nullable restore
#line 89 "/Views/Operations/Codes.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </td>\n                    </tr>\n");
#nullable restore
#line 92 "/Views/Operations/Codes.cshtml"
                    } // foreach child

#line default
#line hidden
#nullable disable

            WriteLiteral(@"                </tbody>
            </table>
        </div>
    </section>
</main>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the Razor page activator before rendering; Html is typed to the codes model.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<CodesHealthViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
