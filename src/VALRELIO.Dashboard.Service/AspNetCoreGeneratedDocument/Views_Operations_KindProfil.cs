/*
 * Renders the staff profile page for one child, typed to ChildProfileViewModel, by writing HTML
 * from top to bottom in ExecuteAsync. The header with the child's name, class and today's
 * attendance status is always written. After it comes either the ForbiddenMessage banner alone, or
 * the full body: flash banners from TempData, today's plan and daily choice with its QR link,
 * family contacts and pickup people, an optional post form to add a pickup person, and a
 * Monday-to-Friday weekly grid. The grid's rows come from GTP.Helpers.LaufkarteTime:
 * UniqueSlotKeys builds the row keys, and SlotKey places each offering into the row with the
 * matching key. The form runs through the MVC FormTagHelper, using a scope manager and a runner
 * that the page keeps as fields.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using VALRELIO.Dashboard.Service;
    using VALRELIO.Dashboard.Service.Models;

    /// <summary>
    /// The Identifier metadata is the view path under which the Razor runtime registers and looks
    /// up this page.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Views/Operations/KindProfil.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Operations_KindProfil : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<global::VALRELIO.Dashboard.Service.Models.ChildProfileViewModel>
    {
        /// <summary>
        /// Static and shared by every render, this becomes the plain class="ops-pickup-form"
        /// attribute on the pickup form, added without being passed to any tag helper.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("ops-pickup-form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The post method value is used twice: it is copied into FormTagHelper.Method and it is
        /// also recorded on the execution context, so the helper renders method="post".
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the tag helper context for the form while it is being built; Begin sets it and End
        /// restores whatever was current before.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily so that a render where CanEditPickup is false never builds a scope
        /// manager; once created, it lives for this page instance.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    // The start and end writing-scope callbacks let the form body be captured into
                    // a buffer instead of going straight to the response.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Both form helpers are created afresh each time the pickup form is rendered and are
        /// stored here only for the length of that render.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
#pragma warning disable 1998
        /// <summary>
        /// Most of the body runs synchronously; the only awaits sit in the pickup-form branch,
        /// which is why the async-without-await warning is turned off around this method.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = Model.StudentName;
            // Every link and the form action begin with the request's PathBase, so the page still
            // works when the app is mounted under a prefix. For example, with PathBase "/gtp" the
            // attendance link becomes "/gtp/anwesenheit".
            var pathBase = Context.Request.PathBase.ToString();
            // Reading a TempData entry marks it for removal at the end of the request, so each
            // flash message shows once; "as string" yields null when the entry is missing or is
            // not a string, and the banner is then skipped.
            var successMessage = TempData["OpsSuccess"] as string;
            var errorMessage = TempData["OpsError"] as string;
            // Only Monday to Friday get columns. The short name is the column heading, and the
            // long German name must exactly equal an offering's Day value for that offering to
            // appear in the column.
            var laufkarteDays = new (string Short, string Long)[]
            {
                ("Mo", "Montag"), ("Di", "Dienstag"), ("Mi", "Mittwoch"),
                ("Do", "Donnerstag"), ("Fr", "Freitag")
            };
            // Zeilen = vorkommende Zeiten aller Angebote dieser Woche
            // (einheitliche Teilgrid-Höhe pro Zeitpunkt).
            var laufkarteSlots = VALRELIO.Helpers.LaufkarteTime.UniqueSlotKeys(
                Model.WeekOfferings.Select(o => o.Time));

            // Write HTML-encodes the values it outputs, while WriteLiteral emits the fixed markup
            // exactly as given.
            WriteLiteral("\n<main class=\"shell ops-page\">\n    <section class=\"hero compact-hero\">\n        <div class=\"hero-main\">\n            <div class=\"school-mark\"><span class=\"school-icon\">GTP</span> ");
            Write(Model.SchoolName);
            WriteLiteral("</div>\n            <h1>");
            Write(Model.StudentName);
            WriteLiteral("</h1>\n            <p>Klasse ");
            Write(Model.SchoolClass);
            // The bus marker is added directly after the class, with no extra space, so a bus
            // child shows as for example "Klasse 3a · Buskind".
            Write(Model.IsBusChild ? " · Buskind" : "");
            WriteLiteral("</p>\n        </div>\n        <aside class=\"hero-side\">\n            <div>\n                <div class=\"date\">Heute</div>\n                <div class=\"big-number is-label\">");
            Write(Model.AttendanceStatusLabel);
            WriteLiteral("</div>\n                <div class=\"label\">Anwesenheit</div>\n            </div>\n        </aside>\n    </section>\n\n");
            // A non-blank ForbiddenMessage replaces the whole body, including the flash banners.
            // The TempData messages have already been read above, so they are not kept for a later
            // request.
            if (!string.IsNullOrWhiteSpace(Model.ForbiddenMessage))
            {
                WriteLiteral("        <div class=\"source-banner\" role=\"status\">");
                Write(Model.ForbiddenMessage);
                WriteLiteral("</div>\n");
            }
            else
            {
                // The success and error banners are independent and can both appear. Success uses
                // role status and error uses role alert, so assistive technology announces the
                // error more urgently.
                if (!string.IsNullOrWhiteSpace(successMessage))
                {
                    WriteLiteral("        <div class=\"source-banner live\" role=\"status\">");
                    Write(successMessage);
                    WriteLiteral("</div>\n");
                }
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    WriteLiteral("        <div class=\"source-banner\" role=\"alert\">");
                    Write(errorMessage);
                    WriteLiteral("</div>\n");
                }
                WriteLiteral("    <div class=\"ops-profile-grid\">\n        <section class=\"panel\">\n            <div class=\"panel-header\">\n                <div>\n                    <div class=\"panel-kicker\">Heute</div>\n                    <h2>Plan und Status</h2>\n                </div>\n                <a class=\"button\"");
                // The button link is built from pathBase followed by "/anwesenheit".
                BeginWriteAttribute("href", " href=\"", 1851, "\"", 1881, 2);
                WriteAttributeValue("", 1858, pathBase, 1858, 11, false);
                WriteAttributeValue("", 1869, "/anwesenheit", 1869, 12, true);
                EndWriteAttribute();
                WriteLiteral(">Zur Anwesenheit</a>\n            </div>\n            <div class=\"ops-profile-body\">\n");
                if (!string.IsNullOrWhiteSpace(Model.AddInfo))
                {
                    WriteLiteral("                    <div class=\"ops-alert\">");
                    Write(Model.AddInfo);
                    WriteLiteral("</div>\n");
                }
                WriteLiteral("                <dl class=\"ops-dl\">\n                    <div><dt>Status</dt><dd>");
                Write(Model.AttendanceStatusLabel);
                WriteLiteral("</dd></div>\n");
                // Each of the following rows appears only when its value is non-blank, so the
                // status row is the only one that is always present.
                if (!string.IsNullOrWhiteSpace(Model.AttendanceReason))
                {
                    WriteLiteral("                        <div><dt>Grund</dt><dd>");
                    Write(Model.AttendanceReason);
                    WriteLiteral("</dd></div>\n");
                }
                if (!string.IsNullOrWhiteSpace(Model.PickedUpAt))
                {
                    WriteLiteral("                        <div><dt>Abgeholt</dt><dd>");
                    Write(Model.PickedUpAt);
                    // PickedUpAt is shown exactly as the model provides it, with " Uhr" appended.
                    WriteLiteral(" Uhr</dd></div>\n");
                }
                if (!string.IsNullOrWhiteSpace(Model.DayNote))
                {
                    WriteLiteral("                        <div><dt>Bemerkung</dt><dd>");
                    Write(Model.DayNote);
                    WriteLiteral("</dd></div>\n");
                }
                if (Model.IsBusChild)
                {
                    WriteLiteral("                        <div><dt>Bus</dt><dd>");
                    // The fallback text covers only a null BusStop; a blank stop is written as it
                    // is.
                    Write(Model.BusStop ?? "Haltestelle nicht hinterlegt");
                    WriteLiteral("</dd></div>\n");
                }
                WriteLiteral("                </dl>\n                <h3 class=\"ops-subhead\">Angebote heute</h3>\n                <ul class=\"ops-offering-list\">\n");
                // Offerings are sorted by the start parsed from their time text, and ties are
                // broken by acronym. For example, two offerings that both start at 14:00 appear in
                // alphabetical order of their acronyms.
                foreach (var o in Model.TodayOfferings
                    .OrderBy(o => VALRELIO.Helpers.LaufkarteTime.ParseStart(o.Time))
                    .ThenBy(o => o.Acronym))
                {
                    WriteLiteral("                        <li>\n                            <strong>");
                    Write(o.Acronym);
                    WriteLiteral("</strong> ");
                    Write(o.Name);
                    WriteLiteral("\n                            <span>");
                    Write(o.Time);
                    WriteLiteral(" · ");
                    Write(o.Room);
                    WriteLiteral(" · ");
                    Write(o.Teacher);
                    WriteLiteral("</span>\n");
                    // Marks an offering that was moved onto today's plan, so staff can tell it
                    // apart from the regular assignment.
                    if (o.IsReassignedToday)
                    {
                        WriteLiteral("                                <em>heute umgebucht</em>\n");
                    }
                    WriteLiteral("                        </li>\n");
                }
                // The placeholder item goes inside the same list, so the ul is written even when
                // it has no offerings.
                if (Model.TodayOfferings.Count == 0)
                {
                    WriteLiteral("                        <li>Heute kein Angebot zugewiesen.</li>\n");
                }
                WriteLiteral("                </ul>\n");
                // The heading appears when there is a selection or a choice URL. With only a URL,
                // the hint below says that nothing has been chosen yet, and the QR link follows
                // further down.
                if (Model.TodayDailySelection != null || !string.IsNullOrWhiteSpace(Model.DailyChoiceUrl))
                {
                    WriteLiteral("                    <h3 class=\"ops-subhead\">Tagesangebot heute</h3>\n");
                    // The property pattern both checks for null and binds the selection to
                    // todayDaily for the block below.
                    if (Model.TodayDailySelection is { } todayDaily)
                    {
                        WriteLiteral("                        <div class=\"ops-daily-choice\">\n                            <div>\n                                <strong>");
                        Write(todayDaily.Acronym);
                        WriteLiteral("</strong> ");
                        Write(todayDaily.Name);
                        WriteLiteral("\n                                <span>");
                        Write(todayDaily.Time);
                        WriteLiteral(" · ");
                        Write(todayDaily.Room);
                        WriteLiteral(" · ");
                        Write(todayDaily.Teacher);
                        WriteLiteral("</span>\n");
                        if (todayDaily.SelectedAt.HasValue)
                        {
                            WriteLiteral("                                    <em>gewählt um ");
                            // The "HH:mm" format gives a 24-hour time, for example 13:05.
                            Write(todayDaily.SelectedAt.Value.ToString("HH:mm"));
                            WriteLiteral(" Uhr</em>\n");
                        }
                        WriteLiteral("                            </div>\n");
                        // The cancel control has type="button" and no href, so it submits and
                        // navigates nowhere by itself. The data-cancel-daily attribute marks it
                        // for a client-side handler, and the student code and the names travel in
                        // data attributes, each encoded by Write.
                        if (Model.CanCancelDailySelection)
                        {
                            WriteLiteral("                                <button type=\"button\"\n                                        class=\"participant-cancel\"\n                                        title=\"Wahl stornieren\"\n                                        data-cancel-daily\n                                        data-student-code=\"");
                            Write(todayDaily.StudentCode);
                            WriteLiteral("\"\n                                        data-student-name=\"");
                            Write(Model.StudentName);
                            WriteLiteral("\"\n                                        data-offering-name=\"");
                            Write(todayDaily.Name);
                            WriteLiteral("\">\n                                    <svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M9 14 4 9l5-5\"/><path d=\"M4 9h10.5a5.5 5.5 0 0 1 5.5 5.5 5.5 5.5 0 0 1-5.5 5.5H11\"/></svg>\n                                    <span class=\"sr-only\">Wahl stornieren</span>\n                                </button>\n");
                        }
                        WriteLiteral("                        </div>\n");
                    }
                    else
                    {
                        WriteLiteral("                        <p class=\"ops-hint\" style=\"padding-left:0\">Heute noch kein Tagesangebot gewählt.</p>\n");
                    }
                }
                // The QR link is written separately from the heading block above and depends only
                // on DailyChoiceUrl. It opens in a new tab, and rel="noopener" keeps the opened
                // page from reaching this window.
                if (!string.IsNullOrWhiteSpace(Model.DailyChoiceUrl))
                {
                    WriteLiteral("                    <a class=\"ops-tageswahl-qr\"");
                    BeginWriteAttribute("href", " href=\"", 6012, "\"", 6040, 1);
                    WriteAttributeValue("", 6019, Model.DailyChoiceUrl, 6019, 21, false);
                    EndWriteAttribute();
                    WriteLiteral(" target=\"_blank\" rel=\"noopener\">\n");
                    // The image is a data URI built from the model's base64 PNG text. Without that
                    // text, the link still renders with its caption only.
                    if (!string.IsNullOrWhiteSpace(Model.DailyChoiceQrPng))
                    {
                        WriteLiteral("                            <img");
                        BeginWriteAttribute("src", " src=\"", 6213, "\"", 6264, 2);
                        WriteAttributeValue("", 6219, "data:image/png;base64,", 6219, 22, true);
                        WriteAttributeValue("", 6241, Model.DailyChoiceQrPng, 6241, 23, false);
                        EndWriteAttribute();
                        WriteLiteral(" alt=\"QR-Code zur Tageswahl\" width=\"88\" height=\"88\" />\n");
                    }
                    WriteLiteral("                        <span>\n                            <strong>Tageswahl</strong>\n                            <span>");
                    // The caption changes with the state: with no selection it invites the child
                    // to choose, and with a selection it explains that a new choice is possible
                    // after the participation is removed.
                    Write(Model.TodayDailySelection == null ? "QR-Code antippen oder scannen – das Kind wählt damit das heutige Angebot." : "Nach dem Entfernen der Teilnahme kann das Kind hier neu wählen.");
                    WriteLiteral("</span>\n                        </span>\n                    </a>\n");
                }
                WriteLiteral("            </div>\n        </section>\n\n        <section class=\"panel\">\n            <div class=\"panel-header\">\n                <div>\n                    <div class=\"panel-kicker\">Familie</div>\n                    <h2>Kontakt und Abholung</h2>\n                </div>\n            </div>\n            <div class=\"ops-profile-body\">\n");
                // Without CanSeeContacts, neither the parent email nor the online-code flag is
                // written; only the hint is.
                if (Model.CanSeeContacts)
                {
                    WriteLiteral("                    <dl class=\"ops-dl\">\n                        <div><dt>Eltern-E-Mail</dt><dd>");
                    Write(Model.ParentEmail ?? "nicht hinterlegt");
                    WriteLiteral("</dd></div>\n                        <div><dt>Online-Code</dt><dd>");
                    // Only whether an online code exists is shown, never the code itself.
                    Write(Model.HasOnlineCode ? "vorhanden" : "fehlt");
                    WriteLiteral("</dd></div>\n                    </dl>\n");
                }
                else
                {
                    WriteLiteral("                    <p class=\"ops-hint\">Kontaktdaten der Eltern sieht nur die Verwaltung.</p>\n");
                }
                WriteLiteral("\n                <h3 class=\"ops-subhead\">Abholberechtigte</h3>\n                <ul class=\"ops-pickup-list\">\n");
                foreach (var pc in Model.PickupContacts)
                {
                    WriteLiteral("                        <li>\n                            <div>\n                                <strong>");
                    Write(pc.Name);
                    WriteLiteral("</strong>\n                                <span>");
                    // A missing relationship is shown as a dash so that the line keeps its shape.
                    Write(pc.Relationship ?? "—");
                    WriteLiteral("</span>\n");
                    if (!string.IsNullOrWhiteSpace(pc.Note))
                    {
                        WriteLiteral("                                    <small>");
                        Write(pc.Note);
                        WriteLiteral("</small>\n");
                    }
                    WriteLiteral("                            </div>\n");
                    if (!string.IsNullOrWhiteSpace(pc.Phone))
                    {
                        WriteLiteral("                                <a class=\"button\"");
                        BeginWriteAttribute("href", " href=\"", 8433, "\"", 8457, 2);
                        WriteAttributeValue("", 8440, "tel:", 8440, 4, true);
                        // The tel: scheme lets the number be dialled directly from a phone; the
                        // same encoded number is also the visible link text.
                        WriteAttributeValue("", 8444, pc.Phone, 8444, 13, false);
                        EndWriteAttribute();
                        WriteLiteral(">");
                        Write(pc.Phone);
                        WriteLiteral("</a>\n");
                    }
                    WriteLiteral("                        </li>\n");
                }
                WriteLiteral("                </ul>\n");
                // The empty hint comes after the list, which is still written with no items.
                if (Model.PickupContacts.Count == 0)
                {
                    WriteLiteral("                    <p class=\"ops-hint\">Keine Abholberechtigten hinterlegt.</p>\n");
                }
                WriteLiteral("\n");
                // The add form is rendered only when CanEditPickup is set; without it, the list is
                // read-only.
                if (Model.CanEditPickup)
                {
                    WriteLiteral("                    ");
                    // Begin opens a tag helper scope for a form element with both a start and an
                    // end tag. The lambda is the form's body, which runs only when its content is
                    // requested after the helpers have run.
                    __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8b87a1e9520e5d303f968a3a6d9ff97d2d97182cb9ee61e9275aed97cc99d18331175", async() => {
                        WriteLiteral("\n                        ");
                        // The antiforgery token is written as a hidden input inside the form body,
                        // so it is posted together with the fields.
                        Write(Html.AntiForgeryToken());
                        WriteLiteral("\n                        <input type=\"hidden\" name=\"studentId\"");
                        BeginWriteAttribute("value", " value=\"", 9022, "\"", 9046, 1);
                        // The hidden studentId tells the post which child the new pickup person
                        // belongs to.
                        WriteAttributeValue("", 9030, Model.StudentId, 9030, 16, false);
                        EndWriteAttribute();
                        // The posted field names are name, relationship, phone and note. The
                        // required and maxlength limits are checked by the browser only.
                        WriteLiteral(" />\n                        <h3 class=\"ops-subhead\">Person hinzufügen</h3>\n                        <label class=\"field\"><span>Name</span><input name=\"name\" required maxlength=\"200\" /></label>\n                        <label class=\"field\"><span>Verhältnis</span><input name=\"relationship\" placeholder=\"z. B. Oma\" maxlength=\"100\" /></label>\n                        <label class=\"field\"><span>Telefon</span><input name=\"phone\" type=\"tel\" maxlength=\"100\" /></label>\n                        <label class=\"field\"><span>Notiz</span><input name=\"note\" maxlength=\"200\" /></label>\n                        <button class=\"button primary\" type=\"submit\">Speichern</button>\n                    ");
                    }
                    );
                    // Each helper is created through CreateTagHelper and then registered on the
                    // context, so the runner executes both of them for this form element.
                    __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
                    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
                    __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
                    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
                    __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
                    // The value is cast from the shared static attribute, so it is always the
                    // string "post".
                    __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
                    __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                    // The action attribute is composed from two parts into pathBase +
                    // "/kind/abholung", for example "/gtp/kind/abholung".
                    BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "action", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    AddHtmlAttributeValue("", 8884, pathBase, 8884, 11, false);
                    AddHtmlAttributeValue("", 8895, "/kind/abholung", 8895, 14, true);
                    EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                    // After the runner has run the helpers, the body lambda is executed only if no
                    // helper has already replaced the content, so the form fields are produced
                    // exactly once.
                    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                    if (!__tagHelperExecutionContext.Output.IsContentModified)
                    {
                        await __tagHelperExecutionContext.SetOutputContentAsync();
                    }
                    Write(__tagHelperExecutionContext.Output);
                    // End closes the scope and hands back the previous context, which must happen
                    // before any later tag helper begins.
                    __tagHelperExecutionContext = __tagHelperScopeManager.End();
                    WriteLiteral("\n");
                }
                WriteLiteral("            </div>\n        </section>\n    </div>\n");
                // The "Neue Suche" link leads to pathBase + "/kind".
                WriteLiteral("    <section class=\"panel\">\n        <div class=\"panel-header\">\n            <div>\n                <div class=\"panel-kicker\">Woche</div>\n                <h2>Laufkarte</h2>\n            </div>\n            <a class=\"button\"");
                BeginWriteAttribute("href", " href=\"", 10019, "\"", 10042, 2);
                WriteAttributeValue("", 10026, pathBase, 10026, 11, false);
                WriteAttributeValue("", 10037, "/kind", 10037, 5, true);
                EndWriteAttribute();
                WriteLiteral(">Neue Suche</a>\n        </div>\n        <div class=\"ops-laufkarte\">\n            <div class=\"ops-laufkarte-grid\"");
                // The CSS variable --laufkarte-slots carries the row count, with a floor of 1. For
                // example, offerings at three distinct slot keys give 3, and a week with no
                // offerings gives 1, which matches the single placeholder cell written per day
                // below.
                BeginWriteAttribute("style", " style=\"", 10153, "\"", 10216, 2);
                WriteAttributeValue("", 10161, "--laufkarte-slots:", 10161, 18, true);
                WriteAttributeValue(" ", 10179, Math.Max(laufkarteSlots.Count, 1), 10180, 36, false);
                EndWriteAttribute();
                WriteLiteral(" role=\"table\" aria-label=\"Laufkarte\">\n");
                foreach (var day in laufkarteDays)
                {
                    // The Day match is an exact, case-sensitive string comparison against the long
                    // German name.
                    var dayItems = Model.WeekOfferings.Where(o => o.Day == day.Long).ToList();
                    // A column is highlighted if any of its offerings is flagged IsToday, or if
                    // DataTimestamp's German weekday name equals the column's name, ignoring case.
                    // For example, a Wednesday timestamp gives "Mittwoch" and highlights the Mi
                    // column even when it has no offerings; a weekend timestamp matches no column.
                    var isToday = dayItems.Any(o => o.IsToday)
                        || string.Equals(day.Long, Model.DataTimestamp.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("de-DE")), StringComparison.CurrentCultureIgnoreCase);
                    WriteLiteral("                    <div");
                    BeginWriteAttribute("class", " class=\"", 10666, "\"", 10718, 2);
                    WriteAttributeValue("", 10674, "ops-laufkarte-day", 10674, 17, true);
                    WriteAttributeValue(" ", 10691, isToday ? "is-today" : "", 10692, 26, false);
                    EndWriteAttribute();
                    WriteLiteral(" role=\"cell\">\n                        <h3>");
                    Write(day.Short);
                    WriteLiteral("</h3>\n");
                    // When the week has no slot keys at all, each day gets one dash cell, which
                    // agrees with the minimum row count of 1 set above.
                    if (laufkarteSlots.Count == 0)
                    {
                        WriteLiteral("                            <div class=\"ops-laufkarte-slot\"><p class=\"ops-laufkarte-empty\">–</p></div>\n");
                    }
                    else
                    {
                        foreach (var slot in laufkarteSlots)
                        {
                            // An offering appears in a row only when its SlotKey equals that row's
                            // key, and within the row it keeps the order of WeekOfferings.
                            var slotItems = dayItems.Where(o => VALRELIO.Helpers.LaufkarteTime.SlotKey(o.Time) == slot).ToList();
                            WriteLiteral("                                <div class=\"ops-laufkarte-slot\">\n");
                            // Empty rows still get a dash cell, so every column has the same
                            // number of cells and the rows stay aligned.
                            if (slotItems.Count == 0)
                            {
                                WriteLiteral("                                        <p class=\"ops-laufkarte-empty\">–</p>\n");
                            }
                            else
                            {
                                foreach (var o in slotItems)
                                {
                                    WriteLiteral("                                            <div class=\"ops-laufkarte-item\">\n                                                <strong>");
                                    Write(o.Acronym);
                                    WriteLiteral("</strong>\n                                                <span>");
                                    Write(o.Name);
                                    WriteLiteral("</span>\n                                                <span>");
                                    Write(o.Time);
                                    WriteLiteral(" · ");
                                    Write(o.Room);
                                    WriteLiteral("</span>\n                                            </div>\n");
                                }
                            }
                            WriteLiteral("                                </div>\n");
                        }
                    }
                    WriteLiteral("                    </div>\n");
                }
                WriteLiteral("            </div>\n        </div>\n    </section>\n");
            }
            // The closing main tag is written on both paths, the forbidden one and the full one.
            WriteLiteral("</main>\n");
        }
#pragma warning restore 1998
        /// <summary>
        /// The Razor runtime fills these injected properties before ExecuteAsync runs; "default!"
        /// only quiets nullable analysis until then.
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
        /// Html is typed to the page's model and is what produces the antiforgery token inside the
        /// pickup form.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<global::VALRELIO.Dashboard.Service.Models.ChildProfileViewModel> Html { get; private set; } = default!;
        /// <summary>
        /// A single runner per page instance executes the form's tag helpers each time the pickup
        /// form is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
    }
}
