/*
 * Renders the staff page for anonymous daily-offering figures from a
 * DailySelectionHistoryViewModel, writing HTML strictly top to bottom in one pass. The header
 * always shows the period, the count of recorded days and the data time. The page then branches:
 * if OnlineAvailable is false, only a notice appears; otherwise it shows key tiles, the period
 * form, an optional weekday table and the per-offering table, all when HasData holds. The weekday
 * read from ViewData is shared by the filter select, both CSV links and the delete form, so all of
 * them carry the same von/bis/tag values. The offering table and the detail dialog are tied
 * together by the offering id: the JSON block and each magnifier button both carry it.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Text.Json;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;

    /// <summary>
    /// Registers the view path under the "Identifier" key, which is how this class is matched to
    /// /Views/Dashboard/DailySelectionHistory.cshtml at runtime.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Dashboard/DailySelectionHistory.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Dashboard_DailySelectionHistory : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<VALRELIO.Dashboard.Service.Models.DailySelectionHistoryViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Produces the whole response body in document order; there is no await, so every Write
        /// and WriteLiteral runs synchronously in the sequence shown. Moving a block moves it in
        /// the HTML, and the conditional branches decide which sections exist at all.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {

#line 4 "Views/Dashboard/DailySelectionHistory.cshtml"
  
    // The page title goes into the shared ViewData dictionary under the key "Title"; the heading
    // text further down is a separate literal and does not read this value.
    ViewData["Title"] = "Tageswahl-Verlauf";
    // A null result comes from "as int?", either when the entry is missing or when it holds
    // anything other than a boxed int, such as the string "2". Null means all weekdays. The select
    // below uses Montag=0 through Freitag=4, which is not the numbering of System.DayOfWeek
    // (Monday=1), so any value stored here must follow the select's scheme.
    var weekday = ViewData["Weekday"] as int?;
    // Verlaufsdaten als JSON für die Detailansicht pro Angebot
    var historyJson = JsonSerializer.Serialize(Model.Offerings.Select(o => new
    {
        offeringExternalId = o.OfferingExternalId,
        acronym = o.Acronym,
        name = o.Name,
        dayLabel = o.DayLabel,
        averageLabel = o.HasComparableDays ? o.AverageCount.ToString("0.0") : "–",
        fillLabel = o.AverageFillPercent.HasValue ? o.AverageFillPercent.Value.ToString("0.0") + " %" : "–",
        points = o.Points.OrderBy(p => p.Date).Select(p => new
        {
            dateLabel = p.Date.ToString("ddd, dd.MM.yyyy"),
            shortDate = p.Date.ToString("dd.MM."),
            count = p.SelectionCount,
            notHeld = p.NotHeld
        })
    }));

WriteLiteral("\n<main class=\"shell\">\n    <section class=\"hero compact-hero\">\n        <div class=\"hero-main\">\n            <div class=\"school-mark\">\n                <span class=\"school-icon\">VALRELIO</span>\n                ");
#nullable restore
#line 43 "Views/Dashboard/DailySelectionHistory.cshtml"
           // Write HTML-encodes the school name, so any markup characters in it are shown as text.
           Write(Model.SchoolName);

#line default
#line hidden
#nullable disable
WriteLiteral(@"
            </div>
            <h1>Tageswahl-Verlauf</h1>
            <p>
                Wie viele Kinder haben an welchem Tag welches Tagesangebot gewählt – ohne Namen, nur Zahlen.
                So sehen Sie, welche Kurse dauerhaft begehrt waren und wo über Wochen kaum Bedarf bestand.
            </p>
        </div>
        <aside class=""hero-side"" aria-label=""Kennzahlen zum Tageswahl-Verlauf"">
            <div>
                <div class=""date"">");
#nullable restore
#line 57 "Views/Dashboard/DailySelectionHistory.cshtml"
                            // The start date and the end date are shown as dd.MM.yyyy, unlike the
                            // yyyy-MM-dd form used for every form field and link parameter further
                            // down.
                            Write(Model.FromDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
WriteLiteral(" – ");
#nullable restore
#line 57 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                    Write(Model.ToDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
WriteLiteral("</div>\n                <div class=\"big-number\">");
#nullable restore
#line 58 "Views/Dashboard/DailySelectionHistory.cshtml"
                                   // RecordedDays is printed as-is; when there is no data this
                                   // shows 0 next to the label "Tage mit Daten".
                                   Write(Model.RecordedDays);

#line default
#line hidden
#nullable disable
WriteLiteral("</div>\n                <div class=\"label\">Tage mit Daten</div>\n            </div>\n            <div class=\"status-line\">\n                <span>\n                    <span class=\"status-dot\" aria-hidden=\"true\"></span>\n                    Datenstand ");
#nullable restore
#line 63 "Views/Dashboard/DailySelectionHistory.cshtml"
                          // Only hour and minute of DataTimestamp are printed, so a timestamp from
                          // an earlier day looks the same as one from today.
                          Write(Model.DataTimestamp.ToString("HH:mm"));

#line default
#line hidden
#nullable disable
WriteLiteral(" Uhr\n                </span>\n            </div>\n        </aside>\n    </section>\n\n");
#nullable restore
#line 68 "Views/Dashboard/DailySelectionHistory.cshtml"
     // When OnlineAvailable is false, the tiles, the period form, the search and all tables are
     // skipped. The delete panel after this whole branch is still rendered, and with it the
     // "Vorher als CSV sichern" link.
     if (!Model.OnlineAvailable)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <section class=\"panel\">\n            <div class=\"panel-header\">\n                <div>\n                    <div class=\"panel-kicker\">Hinweis</div>\n                    <h2>Eltern-App nicht erreichbar</h2>\n                    <p class=\"panel-subtitle\">\n                        Die Zahlen der Tageswahl liegen in der Online-Anmeldung. Solange diese nicht\n                        erreichbar ist, kann der Verlauf nicht angezeigt werden. Versuchen Sie es später erneut.\n                    </p>\n                </div>\n            </div>\n        </section>\n");
#nullable restore
#line 80 "Views/Dashboard/DailySelectionHistory.cshtml"
    }
    else
    {
        // The key tiles appear only with data. Without data, the no-data notice further down takes
        // their place, but the period form is still shown so staff can pick another range.
        if (Model.HasData)
        {

#line default
#line hidden
#nullable disable
WriteLiteral(@"            <section class=""tile-grid weekly-stats"" aria-label=""Kennzahlen"">
                <div class=""tile stat-only"" style=""--tile-color: #2e7d32;"">
                    <h2>");
#nullable restore
#line 86 "Views/Dashboard/DailySelectionHistory.cshtml"
                   // MostChosen may be null; the null-conditional falls back to "–", and the
                   // parenthesised average below is then left out entirely.
                   Write(Model.MostChosen?.Acronym ?? "–");

#line default
#line hidden
#nullable disable
WriteLiteral(@"</h2>
                    <p>
                        meistgewählt
");
#nullable restore
#line 88 "Views/Dashboard/DailySelectionHistory.cshtml"
                     // The guard is needed because MostChosen.AverageCount is dereferenced
                     // directly inside it; without it, a null MostChosen would throw here rather
                     // than printing a dash.
                     if (Model.MostChosen != null)
                    {

#line default
#line hidden
#nullable disable
WriteLiteral("(");
#nullable restore
#line 89 "Views/Dashboard/DailySelectionHistory.cshtml"
                    // The average is formatted with one decimal in the current culture, so 7.25
                    // prints as 7.3 or 7,3 depending on that culture.
                    Write(Model.MostChosen.AverageCount.ToString("0.0"));

#line default
#line hidden
#nullable disable
WriteLiteral(" Kinder)");
#nullable restore
#line 89 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                             
                    }

#line default
#line hidden
#nullable disable
WriteLiteral(@"                    </p>
                </div>
                <div class=""tile stat-only"" style=""--tile-color: #ef7d00;"">
                    <h2>");
#nullable restore
#line 93 "Views/Dashboard/DailySelectionHistory.cshtml"
                   // Same null handling as the most-chosen tile: "–" as the heading and no count
                   // when LeastChosen is null.
                   Write(Model.LeastChosen?.Acronym ?? "–");

#line default
#line hidden
#nullable disable
WriteLiteral(@"</h2>
                    <p>
                        am wenigsten gewählt
");
#nullable restore
#line 95 "Views/Dashboard/DailySelectionHistory.cshtml"
                         // Guards the direct LeastChosen.AverageCount access in the same way as
                         // the most-chosen tile.
                         if (Model.LeastChosen != null)
                        {

#line default
#line hidden
#nullable disable
WriteLiteral("(");
#nullable restore
#line 96 "Views/Dashboard/DailySelectionHistory.cshtml"
                        Write(Model.LeastChosen.AverageCount.ToString("0.0"));

#line default
#line hidden
#nullable disable
WriteLiteral(" Kinder)");
#nullable restore
#line 96 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                                 
                        }

#line default
#line hidden
#nullable disable
WriteLiteral(@"                    </p>
                </div>
                <div class=""tile stat-only"" style=""--tile-color: #007c91;"">
                    <h2>");
#nullable restore
#line 100 "Views/Dashboard/DailySelectionHistory.cshtml"
                   // OfferingCount is printed without a null check or formatting; it is a plain
                   // count shown as the tile heading.
                   Write(Model.OfferingCount);

#line default
#line hidden
#nullable disable
WriteLiteral(@"</h2>
                    <p>Tagesangebote</p>
                </div>
                <div class=""tile stat-only"" style=""--tile-color: #667eea;"">
                    <h2>");
#nullable restore
#line 103 "Views/Dashboard/DailySelectionHistory.cshtml"
                   // The overall fill figure gets " %" appended only when it has a value; null
                   // shows "–". The tile is printed uncapped, so values above 100 appear as they
                   // are.
                   Write(Model.AverageFillPercent.HasValue ? Model.AverageFillPercent.Value.ToString("0.0") + " %" : "–");

#line default
#line hidden
#nullable disable
WriteLiteral("</h2>\n                    <p>mittlere Auslastung</p>\n                </div>\n");
#nullable restore
#line 105 "Views/Dashboard/DailySelectionHistory.cshtml"
                // The cancellation tile appears only when NotHeldEntries is positive, so a period
                // without cancellations has four tiles instead of five.
                if (Model.NotHeldEntries > 0)
                {

#line default
#line hidden
#nullable disable
WriteLiteral("                    <div class=\"tile stat-only\" style=\"--tile-color: #8d6e63;\">\n                        <h2>");
#nullable restore
#line 107 "Views/Dashboard/DailySelectionHistory.cshtml"
                       Write(Model.NotHeldEntries);

#line default
#line hidden
#nullable disable
WriteLiteral("</h2>\n                        <p>Ausfälle – nicht mitgezählt</p>\n                    </div>\n");
#nullable restore
#line 109 "Views/Dashboard/DailySelectionHistory.cshtml"
                }

#line default
#line hidden
#nullable disable
WriteLiteral("            </section>\n");
#nullable restore
#line 111 "Views/Dashboard/DailySelectionHistory.cshtml"
        }

#line default
#line hidden
#nullable disable
WriteLiteral("        <section class=\"panel\">\n            <div class=\"panel-header\">\n                <div>\n                    <div class=\"panel-kicker\">Zeitraum</div>\n                    <h2>Auswertungszeitraum wählen</h2>\n                    <p class=\"panel-subtitle\">\n                        Standard sind die letzten 4 Wochen. Mit dem Wochentag schauen Sie z. B. nur auf alle Montage.\n                    </p>\n                </div>\n                <div class=\"panel-actions\">\n                    ");
#nullable restore
#line 120 "Views/Dashboard/DailySelectionHistory.cshtml"
               // The export link uses the current controller, since no controller is named, and
               // the same von/bis/tag names as the GET form, so the CSV covers exactly the
               // displayed filter. When weekday is null the tag value is null and does not become
               // a parameter in the link.
               Write(Html.ActionLink("CSV exportieren", "DailySelectionHistoryExport", new { von = Model.FromDate.ToString("yyyy-MM-dd"), bis = Model.ToDate.ToString("yyyy-MM-dd"), tag = weekday }, new { @class = "button primary" }));

#line default
#line hidden
#nullable disable
WriteLiteral(@"
                </div>
            </div>
            <form class=""stats-period-form"" method=""get"" action=""");
#nullable restore
#line 123 "Views/Dashboard/DailySelectionHistory.cshtml"
           // A GET form, so submitting rebuilds the query string from von, bis and tag and reloads
           // this same action; the URL of a filtered view can therefore be bookmarked or shared.
           Write(Url.Action("DailySelectionHistory"));

#line default
#line hidden
#nullable disable
WriteLiteral(@""">
                <label>
                    <span>Von</span>
                    <input type=""date"" name=""von""");
#nullable restore
#line 125 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                   // Date inputs take their value only in yyyy-MM-dd
                                                   // form; any other format leaves the field empty in
                                                   // the browser.
                                                   BeginWriteAttribute("value", " value=\"", 5445, "\"", 5491, 1);
#nullable restore
#line 125 "Views/Dashboard/DailySelectionHistory.cshtml"
WriteAttributeValue("", 5453, Model.FromDate.ToString("yyyy-MM-dd"), 5453, 38, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
                    // The max attribute uses DateTime.Today on the server clock, so the picker
                    // forbids future dates relative to the server's local day, not the client's.
                    BeginWriteAttribute("max", " max=\"", 5492, "\"", 5536, 1);
#nullable restore
#line 125 "Views/Dashboard/DailySelectionHistory.cshtml"
WriteAttributeValue("", 5498, DateTime.Today.ToString("yyyy-MM-dd"), 5498, 38, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
WriteLiteral(@" />
                </label>
                <label>
                    <span>Bis</span>
                    <input type=""date"" name=""bis""");
#nullable restore
#line 129 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                  // The end-date field mirrors the start field: it is
                                                  // bound to ToDate in yyyy-MM-dd and capped at the
                                                  // server's today.
                                                  BeginWriteAttribute("value", " value=\"", 5676, "\"", 5720, 1);
#nullable restore
#line 129 "Views/Dashboard/DailySelectionHistory.cshtml"
WriteAttributeValue("", 5684, Model.ToDate.ToString("yyyy-MM-dd"), 5684, 36, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
                    BeginWriteAttribute("max", " max=\"", 5721, "\"", 5765, 1);
#nullable restore
#line 129 "Views/Dashboard/DailySelectionHistory.cshtml"
WriteAttributeValue("", 5727, DateTime.Today.ToString("yyyy-MM-dd"), 5727, 38, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
WriteLiteral(@" />
                </label>
                <label>
                    <span>Wochentag</span>
                    <select name=""tag"">
                        <option value="""">Alle Tage</option>
                        <option value=""0""");
#nullable restore
#line 134 "Views/Dashboard/DailySelectionHistory.cshtml"
                   // The option is marked selected only on an exact match. With weekday null no
                   // option is marked, so the browser keeps the first option, "Alle Tage", whose
                   // empty value submits tag= with nothing after it.
                   if (weekday == 0) { WriteLiteral(" selected=\"selected\""); }

#line default
#line hidden
#nullable disable
WriteLiteral(">Montag</option>\n                        <option value=\"1\"");
#nullable restore
#line 135 "Views/Dashboard/DailySelectionHistory.cshtml"
                   if (weekday == 1) { WriteLiteral(" selected=\"selected\""); }

#line default
#line hidden
#nullable disable
WriteLiteral(">Dienstag</option>\n                        <option value=\"2\"");
#nullable restore
#line 136 "Views/Dashboard/DailySelectionHistory.cshtml"
                   if (weekday == 2) { WriteLiteral(" selected=\"selected\""); }

#line default
#line hidden
#nullable disable
WriteLiteral(">Mittwoch</option>\n                        <option value=\"3\"");
#nullable restore
#line 137 "Views/Dashboard/DailySelectionHistory.cshtml"
                   if (weekday == 3) { WriteLiteral(" selected=\"selected\""); }

#line default
#line hidden
#nullable disable
WriteLiteral(">Donnerstag</option>\n                        <option value=\"4\"");
#nullable restore
#line 138 "Views/Dashboard/DailySelectionHistory.cshtml"
                   if (weekday == 4) { WriteLiteral(" selected=\"selected\""); }

#line default
#line hidden
#nullable disable
WriteLiteral(@">Freitag</option>
                    </select>
                </label>
                <button class=""button primary"" type=""submit"">Auswerten</button>
            </form>
        </section>
");
#nullable restore
#line 143 "Views/Dashboard/DailySelectionHistory.cshtml"
        // No-data notice shown in place of the tables. It still sits inside the online branch, so
        // offline and empty are never shown together.
        if (!Model.HasData)
        {

#line default
#line hidden
#nullable disable
WriteLiteral(@"            <section class=""panel"">
                <div class=""panel-header"">
                    <div>
                        <div class=""panel-kicker"">Hinweis</div>
                        <h2>Keine Daten im gewählten Zeitraum</h2>
                        <p class=""panel-subtitle"">
                            Die Zahlen werden jede Nacht gesichert, bevor die Tageswahlen gelöscht werden.
                            Die Wahlen des heutigen Tages erscheinen sofort. Wählen Sie einen anderen
                            Zeitraum oder warten Sie den nächsten Schultag ab.
                        </p>
                    </div>
                </div>
            </section>
");
#nullable restore
#line 157 "Views/Dashboard/DailySelectionHistory.cshtml"
        }
        else
        {
            // The weekday summary needs at least two rows. With a single weekday filter, or data
            // from only one weekday, the table is skipped.
            if (Model.WeekdayRows.Count > 1)
            {

#line default
#line hidden
#nullable disable
WriteLiteral(@"                <section class=""panel"">
                    <div class=""panel-header"">
                        <div>
                            <div class=""panel-kicker"">Wochentage</div>
                            <h2>Durchschnitt nach Wochentag</h2>
                            <p class=""panel-subtitle"">An welchen Tagen wird insgesamt mehr gewählt?</p>
                        </div>
                    </div>
                    <div class=""table-wrap"">
                        <table>
                            <thead>
                                <tr>
                                    <th>Wochentag</th>
                                    <th>Tage mit Daten</th>
                                    <th>Kinder im Mittel</th>
                                </tr>
                            </thead>
                            <tbody>
");
#nullable restore
#line 182 "Views/Dashboard/DailySelectionHistory.cshtml"
                                 // One row per WeekdayRows entry, in the order the model provides.
                                 // AverageCount is shown with one decimal, for example 18.45 as
                                 // 18.5 in a dot culture.
                                 foreach (var wd in Model.WeekdayRows)
                                {

#line default
#line hidden
#nullable disable
WriteLiteral("                                    <tr>\n                                        <td" +
" class=\"name-cell\"><strong>");
#nullable restore
#line 184 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                            Write(wd.DayLabel);

#line default
#line hidden
#nullable disable
WriteLiteral("</strong></td>\n                                        <td>");
#nullable restore
#line 185 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       Write(wd.DaysOffered);

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                        <td>");
#nullable restore
#line 186 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       Write(wd.AverageCount.ToString("0.0"));

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                    </tr>\n");
#nullable restore
#line 188 "Views/Dashboard/DailySelectionHistory.cshtml"
                                }

#line default
#line hidden
#nullable disable
WriteLiteral("                            </tbody>\n                        </table>\n                    </div>\n                </section>\n");
#nullable restore
#line 193 "Views/Dashboard/DailySelectionHistory.cshtml"
            }

#line default
#line hidden
#nullable disable
// The data-live-filter container wraps both the search field, marked with data-live-filter-input,
// and the rows, marked with data-live-filter-item, so the filter behaviour is scoped to this
// block. The hint text names a three-character minimum.
WriteLiteral(@"            <div data-live-filter>
                <section class=""panel no-print"">
                    <div class=""panel-header"">
                        <div>
                            <div class=""panel-kicker"">Suche</div>
                            <h2>Tagesangebot finden</h2>
                        </div>
                    </div>
                    <div class=""live-search-bar"">
                        <label class=""weekly-search"">
                            <span>Suche</span>
                            <input type=""search"" data-live-filter-input placeholder=""Kürzel oder Name"" autocomplete=""off"" />
                        </label>
                        <p class=""live-search-hint"">Ab drei Zeichen filtert die Liste von selbst.</p>
                    </div>
                </section>

                <section class=""panel"">
                    <div class=""panel-header"">
                        <div>
                            <div class=""panel-kicker"">Auswertung</div>
                            ");
// The subtitle describes the column rules the row code below enforces: a 0 is a real count,
// cancelled days sit in "Ausfall", and the magnifier opens the per-date detail.
WriteLiteral(@"<h2>Pro Tagesangebot</h2>
                            <p class=""panel-subtitle"">
                                Jedes Angebot steht in einer eigenen Zeile. Eine 0 bedeutet: das Angebot stand zur Wahl,
                                niemand hat es genommen. Ausgefallene Tage stehen in der Spalte „Ausfall“
                                und zählen nirgends mit. Die Lupe öffnet die einzelnen Termine dieses Angebots –
                                als Linie und als Tabelle.
                            </p>
                        </div>
                    </div>
                    <div class=""table-wrap"">
                        <table>
                            <thead>
                                <tr>
                                    <th class=""history-lupe""></th>
                                    <th>Kürzel</th>
                                    <th>Angebot</th>
                                    <th>Wochentag</th>
                                    <th>Tage</th>
                                    <th>Ausfall</th>
                                    <th>Mittel</th>
                                    <th>Min</th>
                                    <th>Max</th>
                                    <th>Auslastung</th>
                                </tr>
                            </thead>
                            <tbody>
");
#nullable restore
#line 250 "Views/Dashboard/DailySelectionHistory.cshtml"
                                 // One table row per offering, in the order of Model.Offerings;
                                 // this loop and historyJson both enumerate the same collection.
                                 foreach (var o in Model.Offerings)
                                {

#line default
#line hidden
#nullable disable
// data-search joins acronym, name and day label with single spaces, for example "SP Sport Montag",
// so a search on any of the three parts can match the row. Each part is HTML-encoded, so quotes in
// a name cannot end the attribute early.
WriteLiteral("                                    <tr data-live-filter-item data-search=\"" +
"");
#nullable restore
#line 251 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                    Write(o.Acronym);

#line default
#line hidden
#nullable disable
WriteLiteral(" ");
#nullable restore
#line 251 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                Write(o.Name);

#line default
#line hidden
#nullable disable
WriteLiteral(" ");
#nullable restore
#line 251 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                         Write(o.DayLabel);

#line default
#line hidden
#nullable disable
WriteLiteral(@""">
                                        <td class=""history-lupe"">
                                            <button type=""button"" class=""history-lupe-btn""
                                                    data-history-detail=""");
#nullable restore
#line 254 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                  // The button's data-history-detail value equals
                                                                  // offeringExternalId in the JSON block, which is how
                                                                  // a click is matched to its points. Both must come
                                                                  // from the same property.
                                                                  Write(o.OfferingExternalId);

#line default
#line hidden
#nullable disable
WriteLiteral(@"""
                                                    title=""Tage und Verlauf dieses Angebots ansehen"">
                                                <svg xmlns=""http://www.w3.org/2000/svg"" width=""16"" height=""16"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round"" aria-hidden=""true""><circle cx=""11"" cy=""11"" r=""8""/><path d=""m21 21-4.3-4.3""/></svg>
                                            </button>
                                        </td>
                                        <td class=""name-cell""><strong>");
#nullable restore
#line 258 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                Write(o.Acronym);

#line default
#line hidden
#nullable disable
WriteLiteral("</strong></td>\n                                        <td>");
#nullable restore
#line 259 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       Write(o.Name);

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                        <td>");
#nullable restore
#line 260 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       Write(o.DayLabel);

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                        <td>");
#nullable restore
#line 261 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       Write(o.DaysOffered);

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                        <td>\n");
#nullable restore
#line 263 "Views/Dashboard/DailySelectionHistory.cshtml"
                                             // A badge appears only for a positive count; zero
                                             // shows a plain dash, so "0 cancellations" is never
                                             // printed as a number.
                                             if (o.NotHeldDays > 0)
                                            {

#line default
#line hidden
#nullable disable
WriteLiteral("                                                <span class=\"badge\">");
#nullable restore
#line 265 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                              Write(o.NotHeldDays);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\n");
#nullable restore
#line 266 "Views/Dashboard/DailySelectionHistory.cshtml"
                                            }
                                            else
                                            {

#line default
#line hidden
#nullable disable
WriteLiteral("                                                <span>–</span>\n");
#nullable restore
#line 270 "Views/Dashboard/DailySelectionHistory.cshtml"
                                            }

#line default
#line hidden
#nullable disable
WriteLiteral("                                        </td>\n");
#nullable restore
#line 272 "Views/Dashboard/DailySelectionHistory.cshtml"
                                         // Without comparable days, one cell spanning three
                                         // columns replaces Mittel, Min and Max, which keeps every
                                         // row at the ten columns of the header.
                                         if (o.HasComparableDays)
                                        {

#line default
#line hidden
#nullable disable
WriteLiteral("                                            <td>");
#nullable restore
#line 274 "Views/Dashboard/DailySelectionHistory.cshtml"
                                           // This is the same AverageCount that the JSON
                                           // averageLabel carries, formatted identically, so table
                                           // and dialog agree.
                                           Write(o.AverageCount.ToString("0.0"));

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                            <td>");
#nullable restore
#line 275 "Views/Dashboard/DailySelectionHistory.cshtml"
                                           Write(o.MinCount);

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n                                            <td>");
#nullable restore
#line 276 "Views/Dashboard/DailySelectionHistory.cshtml"
                                           Write(o.MaxCount);

#line default
#line hidden
#nullable disable
WriteLiteral("</td>\n");
#nullable restore
#line 277 "Views/Dashboard/DailySelectionHistory.cshtml"
                                        }
                                        else
                                        {

#line default
#line hidden
#nullable disable
// The colspan must stay 3 to match the three statistic columns it replaces; changing the header
// would need this changed too.
WriteLiteral("                                            <td colspan=\"3\">fand im Zeitraum nie s" +
"tatt</td>\n");
#nullable restore
#line 281 "Views/Dashboard/DailySelectionHistory.cshtml"
                                        }

#line default
#line hidden
#nullable disable
WriteLiteral("                                        <td class=\"stat-rate-cell\">\n");
#nullable restore
#line 283 "Views/Dashboard/DailySelectionHistory.cshtml"
                                             // A missing fill value gives just a dash, with no bar
                                             // at all, rather than a zero-width bar.
                                             if (o.AverageFillPercent.HasValue)
                                            {

#line default
#line hidden
#nullable disable
WriteLiteral("                                                <span class=\"stat-rate-value\">");
#nullable restore
#line 285 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                      // The visible percentage uses the current culture
                                                                      // and is not capped, so 130 shows as "130.0 %" even
                                                                      // though its bar is limited below.
                                                                      Write(o.AverageFillPercent.Value.ToString("0.0"));

#line default
#line hidden
#nullable disable
WriteLiteral(" %</span>\n                                                <span class=\"stat-bar\" aria-hidden=\"true\"><span style=\"width: ");
#nullable restore
#line 286 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                                                                                     // The bar width is capped at 100 and formatted with
                                                                                                                                     // the invariant culture, because CSS needs a decimal
                                                                                                                                     // point. For example, 87.25 gives "87.3%", while a
                                                                                                                                     // decimal-comma culture would give "87,3%", which
                                                                                                                                     // the browser rejects. A fill of 130 becomes a 100%
                                                                                                                                     // bar.
                                                                                                                                     Write(Math.Min(100, o.AverageFillPercent.Value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
WriteLiteral("%\"></span></span>\n");
#nullable restore
#line 287 "Views/Dashboard/DailySelectionHistory.cshtml"
                                            }
                                            else
                                            {

#line default
#line hidden
#nullable disable
WriteLiteral("                                                <span class=\"stat-rate-value\">–</sp" +
"an>\n");
#nullable restore
#line 291 "Views/Dashboard/DailySelectionHistory.cshtml"
                                            }

#line default
#line hidden
#nullable disable
WriteLiteral("                                        </td>\n                                    </t" +
"r>\n");
#nullable restore
#line 294 "Views/Dashboard/DailySelectionHistory.cshtml"
                                }

#line default
#line hidden
#nullable disable
WriteLiteral(@"                            </tbody>
                        </table>
                    </div>
                </section>
            </div>
");
#nullable restore
#line 299 "Views/Dashboard/DailySelectionHistory.cshtml"
        }
    }

#line default
#line hidden
#nullable disable
// The delete panel is outside both branches, so it renders even when offline or when there is no
// data, always with the current von/bis/tag.
WriteLiteral(@"
    <section class=""panel panel-danger no-print"">
        <div class=""panel-header"">
            <div>
                <div class=""panel-kicker"">Verlauf löschen</div>
                <h2>Gespeicherte Zahlen entfernen</h2>
                <p class=""panel-subtitle"">
                    Die Zahlen lassen sich nicht zurückholen: Die einzelnen Wahlen der Kinder werden
                    jede Nacht gelöscht, gespeichert bleiben nur diese Summen. Speichern Sie sich
                    deshalb vorher die Tabelle als Datei, wenn Sie die Werte später noch brauchen.
                </p>
            </div>
            <div class=""panel-actions"">
                ");
#nullable restore
#line 314 "Views/Dashboard/DailySelectionHistory.cshtml"
           // Same export target and parameters as the earlier CSV link, placed here so the figures
           // can be saved just before deleting.
           Write(Html.ActionLink("Vorher als CSV sichern", "DailySelectionHistoryExport", new { von = Model.FromDate.ToString("yyyy-MM-dd"), bis = Model.ToDate.ToString("yyyy-MM-dd"), tag = weekday }, new { @class = "button primary" }));

#line default
#line hidden
#nullable disable
WriteLiteral(@"
            </div>
        </div>

");
#nullable restore
#line 317 "Views/Dashboard/DailySelectionHistory.cshtml"
         // TempData values are read once here; reading marks them for removal, so the info or
         // error message shows only on the first render after the redirect.
         if (TempData["HistoryDeleteInfo"] is string historyInfo)
        {

#line default
#line hidden
#nullable disable
WriteLiteral("            <p class=\"panel-subtitle\">");
#nullable restore
#line 319 "Views/Dashboard/DailySelectionHistory.cshtml"
                                // The message is HTML-encoded by Write, so any text the delete
                                // action puts in TempData is displayed literally.
                                Write(historyInfo);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n");
#nullable restore
#line 320 "Views/Dashboard/DailySelectionHistory.cshtml"
        }
        // The error message is checked independently of the info message, so both paragraphs
        // appear if both keys hold strings.
        if (TempData["HistoryDeleteError"] is string historyError)
        {

#line default
#line hidden
#nullable disable
WriteLiteral("            <p class=\"panel-subtitle\">");
#nullable restore
#line 322 "Views/Dashboard/DailySelectionHistory.cshtml"
                                Write(historyError);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n");
#nullable restore
#line 323 "Views/Dashboard/DailySelectionHistory.cshtml"
        }

#line default
#line hidden
#nullable disable
WriteLiteral(@"
        <form class=""stats-period-form"" method=""post"" action=""");
#nullable restore
#line 325 "Views/Dashboard/DailySelectionHistory.cshtml"
   // A POST to DailySelectionHistoryDelete. The inline confirm returns false when staff cancel,
   // which stops the submission before any request is sent.
   Write(Url.Action("DailySelectionHistoryDelete"));

#line default
#line hidden
#nullable disable
WriteLiteral(@""" onsubmit=""return confirm('Die gespeicherten Zahlen werden endgültig gelöscht. Wirklich fortfahren?');"">
            <input type=""hidden"" name=""von""");
#nullable restore
#line 326 "Views/Dashboard/DailySelectionHistory.cshtml"
                                        // The hidden period fields repeat exactly the displayed
                                        // From and To dates, so "zeitraum" removes what is on
                                        // screen and not whatever the date inputs above currently
                                        // hold.
                                        BeginWriteAttribute("value", " value=\"", 16273, "\"", 16319, 1);
#nullable restore
#line 326 "Views/Dashboard/DailySelectionHistory.cshtml"
WriteAttributeValue("", 16281, Model.FromDate.ToString("yyyy-MM-dd"), 16281, 38, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
WriteLiteral(" />\n            <input type=\"hidden\" name=\"bis\"");
#nullable restore
#line 327 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       BeginWriteAttribute("value", " value=\"", 16367, "\"", 16411, 1);
#nullable restore
#line 327 "Views/Dashboard/DailySelectionHistory.cshtml"
WriteAttributeValue("", 16375, Model.ToDate.ToString("yyyy-MM-dd"), 16375, 36, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
WriteLiteral(" />\n            <input type=\"hidden\" name=\"tag\"");
#nullable restore
#line 328 "Views/Dashboard/DailySelectionHistory.cshtml"
                                       BeginWriteAttribute("value", " value=\"", 16459, "\"", 16475, 1);
#nullable restore
#line 328 "Views/Dashboard/DailySelectionHistory.cshtml"
// With a single value that is null, the value attribute is left out, so the hidden tag field posts
// an empty string; otherwise it posts the number, for example 2 for Mittwoch.
WriteAttributeValue("", 16467, weekday, 16467, 8, false);

#line default
#line hidden
#nullable disable
                    EndWriteAttribute();
// "umfang" chooses between "zeitraum", the shown period with its weekday, and "alles", the whole
// history. The first option is the default because it comes first.
WriteLiteral(@" />
            <label>
                <span>Was soll gelöscht werden?</span>
                <select name=""umfang"">
                    <option value=""zeitraum"">
                        Nur der angezeigte Zeitraum (");
#nullable restore
#line 333 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                // The option text shows the same period in
                                                // dd.MM.yyyy so staff can check the range before
                                                // choosing.
                                                Write(Model.FromDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
WriteLiteral(" – ");
#nullable restore
#line 333 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                                                        Write(Model.ToDate.ToString("dd.MM.yyyy"));

#line default
#line hidden
#nullable disable
WriteLiteral(@")
                    </option>
                    <option value=""alles"">Der komplette Verlauf dieser Schule</option>
                </select>
            </label>
            <button class=""button danger"" type=""submit"">Verlauf löschen</button>
        ");
#nullable restore
#line 339 "Views/Dashboard/DailySelectionHistory.cshtml"
   // Emits the hidden request-verification field inside the POST form; the form posts only what is
   // inside it, so this field must stay within the form tags.
   Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
WriteLiteral(@"</form>
        <p class=""panel-subtitle"">
            Hinweis: Gelöscht werden nur die Auswertungszahlen. Die Tagesangebote selbst und die
            heutige Anmeldung der Kinder bleiben unverändert bestehen.
        </p>
    </section>

");
#nullable restore
#line 346 "Views/Dashboard/DailySelectionHistory.cshtml"
     // The JSON block and the dialog are output only with data. Without data there are no
     // magnifier buttons either, because the offering table is skipped as well.
     if (Model.HasData)
    {

#line default
#line hidden
#nullable disable
WriteLiteral(@"        <script type=""application/json"" id=""history-detail-data"">");
#nullable restore
#line 348 "Views/Dashboard/DailySelectionHistory.cshtml"
                                                              // Html.Raw writes the JSON without HTML encoding;
                                                              // encoding would turn its quotes into &quot; and the
                                                              // block would no longer parse as JSON. The type
                                                              // application/json keeps the browser from executing
                                                              // it as script.
                                                              Write(Html.Raw(historyJson));

#line default
#line hidden
#nullable disable
// The overlay starts hidden. The chart SVG uses a fixed 640 by 200 viewBox, and the table body has
// the id history-detail-rows and starts empty.
WriteLiteral(@"</script>
        <div class=""child-modal-overlay"" id=""history-detail-overlay"" hidden>
            <div class=""child-modal"" role=""dialog"" aria-modal=""true"" aria-labelledby=""history-detail-title"">
                <header class=""child-modal-head"">
                    <div>
                        <div class=""child-modal-kicker"" id=""history-detail-kicker""></div>
                        <h2 id=""history-detail-title"">Termine</h2>
                        <p id=""history-detail-sub""></p>
                    </div>
                    <div class=""child-modal-head-actions"">
                        <button type=""button"" class=""button"" data-history-detail-close>Schließen</button>
                    </div>
                </header>
                <div class=""child-modal-body"">
                    <p class=""panel-subtitle"">
                        Oben die Kinderzahl über die Tage, darunter jeder Termin. Ausfälle markieren Sie
                        im Kollegiums-Dashboard der Web-Verwaltung oder am Windows-Desktop.
                    </p>
                    <svg id=""history-detail-chart"" class=""history-sparkline"" viewBox=""0 0 640 200"" role=""img"" aria-label=""Verlauf über die Tage""></svg>
                    <p class=""panel-subtitle"" id=""history-detail-chart-hint""></p>
                    <div class=""table-wrap"">
                        <table>
                            <thead>
                                <tr>
                                    <th>Datum</th>
                                    <th>Kinder</th>
                                    <th>Status</th>
                                </tr>
                            </thead>
                            <tbody id=""history-detail-rows""></tbody>
                        </table>
                    </div>
                </div>
            </div>
        </div>
");
#nullable restore
#line 387 "Views/Dashboard/DailySelectionHistory.cshtml"
    }

#line default
#line hidden
#nullable disable
// Closes the main element opened at the top; every section above, including the delete panel, sits
// inside it.
WriteLiteral("</main>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// This and the following RazorInject properties are assigned during view activation before
        /// ExecuteAsync runs. The default! initialiser only silences nullability warnings and does
        /// not supply a value.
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
        /// Html is typed to the page model and provides ActionLink, Raw and AntiForgeryToken for
        /// the calls above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<VALRELIO.Dashboard.Service.Models.DailySelectionHistoryViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
