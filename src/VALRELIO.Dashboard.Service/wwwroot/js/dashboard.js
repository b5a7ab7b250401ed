// Dashboard script: the hooks the views carry (live filters, child finder and card, daily-choice
// cancellation, filter pills, codes chips, the offering combobox, the cancellation wizard and the history detail).
(function () {
    "use strict";

    var basePath = document.body.getAttribute("data-base-path") || "";
    var MIN_CHARS = 3;

    function $(selector, root) { return (root || document).querySelector(selector); }
    function $$(selector, root) { return Array.prototype.slice.call((root || document).querySelectorAll(selector)); }
    function token() { var input = $("input[name=__RequestVerificationToken]"); return input ? input.value : ""; }
    function norm(text) { return (text || "").toLowerCase(); }
    function matches(text, query) { return query.length < MIN_CHARS || norm(text).indexOf(query) >= 0; }
    function escapeHtml(text) {
        return String(text == null ? "" : text).replace(/[&<>"']/g, function (c) {
            return { "&": "&amp;", "<": "&lt;", ">": "&gt;", "\"": "&quot;", "'": "&#39;" }[c];
        });
    }
    function postForm(url, fields) {
        var body = new URLSearchParams(fields);
        body.append("__RequestVerificationToken", token());
        return fetch(url, { method: "POST", body: body, headers: { "X-Requested-With": "fetch" }, credentials: "same-origin" });
    }

    // Live filter: items whose data-search contains the typed text (from three characters); groups without hits hide.
    $$("[data-live-filter]").forEach(function (scope) {
        $$("[data-live-filter-input]", scope).forEach(function (input) {
            input.addEventListener("input", function () {
                var query = norm(input.value.trim());
                $$("[data-live-filter-item]", scope).forEach(function (item) {
                    item.hidden = !matches(item.getAttribute("data-search"), query);
                });
                $$("[data-live-filter-group]", scope).forEach(function (group) {
                    var items = $$("[data-live-filter-item]", group);
                    group.hidden = query.length >= MIN_CHARS && items.length > 0 && items.every(function (i) { return i.hidden; });
                });
            });
        });
    });

    // Bus children: cards by name, class or stop; stops without hits hide.
    var busSearch = $("#busChildrenSearch");
    if (busSearch) {
        busSearch.addEventListener("input", function () {
            var query = norm(busSearch.value.trim());
            $$("[data-bus-stop-panel]").forEach(function (panel) {
                var stopHit = matches(panel.getAttribute("data-bus-stop-panel"), query);
                var visible = 0;
                $$("[data-bus-child]", panel).forEach(function (card) {
                    card.hidden = !(stopHit || matches(card.getAttribute("data-bus-child"), query));
                    if (!card.hidden) { visible++; }
                });
                panel.hidden = visible === 0;
            });
        });
    }

    // Child finder: hits as JSON from data-treffer-url.
    var finder = $("#kinderfinderSearch");
    var finderForm = finder && finder.form;
    if (finder && finderForm && finderForm.getAttribute("data-treffer-url")) {
        var statusClass = { anwesend: "green", abwesend: "red", abgeholt: "orange" };
        var pending = 0;
        finder.addEventListener("input", function () {
            var query = finder.value.trim();
            if (query.length > 0 && query.length < MIN_CHARS) { return; }
            var ticket = ++pending;
            fetch(finderForm.getAttribute("data-treffer-url") + "?q=" + encodeURIComponent(query), { credentials: "same-origin" })
                .then(function (r) { return r.json(); })
                .then(function (data) {
                    if (ticket !== pending) { return; }
                    var results = $("[data-kinderfinder-results]");
                    results.innerHTML = data.hits.length === 0
                        ? "<p class=\"panel-subtitle\">Keine Kinder gefunden. Bitte Suche kürzen oder Klasse prüfen.</p>"
                        : data.hits.map(function (h) {
                            return "<a class=\"ops-result-card\" href=\"" + basePath + "/kind?id=" + h.studentId + "\"><div><strong>" + escapeHtml(h.studentName) +
                                "</strong> <span>" + escapeHtml(h.schoolClass) + " · " + escapeHtml(h.todayOfferings) + "</span></div><span class=\"badge " +
                                (statusClass[h.statusKey] || "") + "\">" + escapeHtml(h.statusLabel) + "</span></a>";
                        }).join("");
                    var count = $("[data-kinderfinder-count]");
                    var label = $("[data-kinderfinder-label]");
                    if (count) { count.textContent = data.hits.length; }
                    if (label) { label.textContent = query.length === 0 ? "erste Treffer" : "Treffer"; }
                });
        });
    }

    // Modal overlay shared by the child card.
    function openModal(html) {
        var overlay = $("#child-modal-overlay");
        if (!overlay) {
            overlay = document.createElement("div");
            overlay.id = "child-modal-overlay";
            overlay.className = "child-modal-overlay";
            document.body.appendChild(overlay);
            overlay.addEventListener("click", function (e) {
                if (e.target === overlay || e.target.closest("[data-child-modal-close]")) { overlay.hidden = true; }
            });
        }
        overlay.innerHTML = html;
        overlay.hidden = false;
    }

    // Child card: loads /kind/karte?id= into the modal.
    document.addEventListener("click", function (e) {
        var trigger = e.target.closest("[data-child-profile]");
        if (!trigger) { return; }
        e.preventDefault();
        fetch(basePath + "/kind/karte?id=" + encodeURIComponent(trigger.getAttribute("data-child-profile")), { credentials: "same-origin" })
            .then(function (r) { return r.ok ? r.text() : "<div class=\"child-modal\"><p class=\"alert error\">Die Angaben zum Kind konnten nicht geladen werden.</p><button type=\"button\" data-child-modal-close>Schließen</button></div>"; })
            .then(openModal);
    });

    // Cancel a child's daily choice.
    document.addEventListener("click", function (e) {
        var button = e.target.closest("button[data-cancel-daily]");
        if (!button) { return; }
        e.preventDefault();
        var name = button.getAttribute("data-student-name") || "das Kind";
        if (!window.confirm("Tageswahl von " + name + " (" + (button.getAttribute("data-offering-name") || "") + ") stornieren?")) { return; }
        button.disabled = true;
        postForm(basePath + "/tageswahl/stornieren", { code: button.getAttribute("data-student-code") || "" })
            .then(function (r) { return r.json(); })
            .then(function (data) {
                window.alert(data.success ? "Die Wahl wurde storniert." : (data.message || "Die Wahl konnte nicht storniert werden."));
                if (data.success) { button.hidden = true; } else { button.disabled = false; }
            })
            .catch(function () { window.alert("Die Wahl konnte nicht storniert werden."); button.disabled = false; });
    });

    // Filter pills of the start page: show the scope's elements whose state matches the pill.
    $$("[data-filter-group]").forEach(function (group) {
        var scope = group.getAttribute("data-filter-group");
        $$("[data-filter]", group).forEach(function (pill) {
            pill.addEventListener("click", function () {
                $$("[data-filter]", group).forEach(function (p) { p.classList.toggle("active", p === pill); });
                var filter = pill.getAttribute("data-filter");
                $$("[data-filter-scope=\"" + scope + "\"]").forEach(function (el) {
                    el.classList.toggle("filtered-out", filter !== "all" && el.getAttribute("data-filter-state") !== filter);
                });
            });
        });
    });

    // Codes page: chips (all, without code, without e-mail, both) and search.
    var codesPage = $("[data-codes-page]");
    if (codesPage) {
        var rows = $$("[data-codes-row]");
        var chip = "all";
        var tests = {
            all: function () { return true; },
            code: function (r) { return r.getAttribute("data-missing-code") === "1"; },
            email: function (r) { return r.getAttribute("data-missing-email") === "1"; },
            both: function (r) { return r.getAttribute("data-missing-code") === "1" && r.getAttribute("data-missing-email") === "1"; }
        };
        var codesSearch = $("#codesSearch");
        var applyCodes = function () {
            var query = norm(codesSearch ? codesSearch.value.trim() : "");
            var shown = 0;
            rows.forEach(function (r) {
                r.hidden = !(tests[chip](r) && matches(r.getAttribute("data-search"), query));
                if (!r.hidden) { shown++; }
            });
            var empty = $("#codesEmpty");
            if (empty) { empty.hidden = shown > 0; }
        };
        $$("[data-codes-chip]").forEach(function (button) {
            var kind = button.getAttribute("data-codes-chip");
            var count = $(".mini-count", button);
            if (count && tests[kind]) { count.textContent = rows.filter(tests[kind]).length; }
            button.addEventListener("click", function () {
                chip = tests[kind] ? kind : "all";
                $$("[data-codes-chip]").forEach(function (b) { b.classList.toggle("active", b === button); });
                var heading = $("#codesHeading");
                if (heading) { heading.textContent = button.getAttribute("data-codes-title"); }
                applyCodes();
            });
        });
        if (codesSearch) { codesSearch.addEventListener("input", applyCodes); }
    }

    // Combobox: a search field narrows the select's options by data-label; the chosen option's data-detail shows below.
    $$("select.js-combobox").forEach(function (select) {
        var search = document.createElement("input");
        search.type = "search";
        search.className = "combobox-search";
        search.placeholder = select.getAttribute("data-placeholder") || "";
        var detail = document.createElement("small");
        detail.className = "combobox-detail";
        select.parentNode.insertBefore(search, select);
        select.parentNode.insertBefore(detail, select.nextSibling);
        var options = $$("option[data-label]", select);
        var showDetail = function () {
            var chosen = select.options[select.selectedIndex];
            detail.textContent = chosen ? chosen.getAttribute("data-detail") || "" : "";
        };
        search.addEventListener("input", function () {
            var query = norm(search.value.trim());
            var hits = options.filter(function (o) {
                o.hidden = norm(o.getAttribute("data-label")).indexOf(query) < 0;
                return !o.hidden;
            });
            if (hits.indexOf(select.options[select.selectedIndex]) < 0) { select.value = hits.length > 0 && query ? hits[0].value : ""; }
            showDetail();
        });
        select.addEventListener("change", showDetail);
        showDetail();
    });

    // Cancellation wizard: choose, preview by fetch, send by POST.
    var wizard = $("#ausfall-wizard");
    if (wizard) {
        var wizardBase = wizard.getAttribute("data-path-base") || basePath;
        var step = 0;
        var preview = null;
        var dateInput = $("#ausfall-date", wizard);
        if (dateInput && !dateInput.value) { dateInput.value = new Date().toISOString().slice(0, 10); }
        var showError = function (text) { var el = $("#ausfall-error", wizard); el.textContent = text || ""; el.hidden = !text; };
        var loading = function (on) { $("#ausfall-loading", wizard).hidden = !on; };
        var show = function (index) {
            step = index;
            $$("[data-step]", wizard).forEach(function (li) { li.classList.toggle("active", Number(li.getAttribute("data-step")) === index); });
            $$("[data-pane]", wizard).forEach(function (pane) { pane.classList.toggle("active", Number(pane.getAttribute("data-pane")) === index); });
            $("#ausfall-back", wizard).disabled = index === 0;
            $("#ausfall-next", wizard).hidden = index === 2;
            $("#ausfall-send", wizard).hidden = index !== 2;
        };
        var fields = function () {
            return { offeringId: $("#ausfall-offering", wizard).value, date: dateInput.value, info: $("#ausfall-info", wizard).value };
        };
        $("#ausfall-next", wizard).addEventListener("click", function () {
            showError("");
            if (step === 0) {
                var f = fields();
                if (!f.offeringId) { showError("Bitte ein Angebot wählen."); return; }
                if (!f.date) { showError("Bitte ein Datum wählen."); return; }
                loading(true);
                fetch(wizardBase + "/ausfall/vorschau?offeringId=" + encodeURIComponent(f.offeringId) + "&date=" + encodeURIComponent(f.date) + "&info=" + encodeURIComponent(f.info), { credentials: "same-origin" })
                    .then(function (r) { if (!r.ok) { throw new Error(r.status === 404 ? "Das Angebot wurde nicht gefunden." : "Die Vorschau konnte nicht geladen werden."); } return r.json(); })
                    .then(function (data) {
                        preview = data;
                        $("#ausfall-date-hint", wizard).textContent = data.dateHint || (data.offeringLabel + " am " + new Date(data.date).toLocaleDateString("de-DE"));
                        $("#ausfall-recipients tbody", wizard).innerHTML = data.recipients.map(function (r) {
                            return "<tr data-search=\"" + escapeHtml(r.studentName + " " + r.schoolClass + " " + (r.email || "")) + "\"><td>" + escapeHtml(r.studentName) + "</td><td>" + escapeHtml(r.schoolClass) +
                                "</td><td>" + escapeHtml(r.email || "–") + "</td><td><span class=\"badge " + (r.hasValidEmail ? "green\">E-Mail" : "red\">keine Adresse") + "</span></td></tr>";
                        }).join("");
                        show(1);
                    })
                    .catch(function (err) { showError(err.message); })
                    .then(function () { loading(false); });
            } else if (step === 1 && preview) {
                $("#ausfall-summary", wizard).textContent = preview.okCount + " Familien erhalten eine E-Mail, " + preview.missingEmailCount + " Kinder haben keine gültige Adresse." +
                    (preview.testMode ? " Testmodus: alles geht an " + (preview.testModeEmail || "die Test-Adresse") + "." : "");
                show(2);
            }
        });
        $("#ausfall-back", wizard).addEventListener("click", function () { showError(""); if (step > 0) { show(step - 1); } });
        var recipientSearch = $("#ausfall-recipient-search", wizard);
        if (recipientSearch) {
            recipientSearch.addEventListener("input", function () {
                var query = norm(recipientSearch.value.trim());
                $$("#ausfall-recipients tbody tr", wizard).forEach(function (tr) { tr.hidden = !matches(tr.getAttribute("data-search"), query); });
            });
        }
        $("#ausfall-send", wizard).addEventListener("click", function () {
            var sendButton = this;
            showError("");
            sendButton.disabled = true;
            loading(true);
            postForm(wizardBase + "/ausfall/senden", fields())
                .then(function (r) { if (!r.ok) { throw new Error("Der Versand ist fehlgeschlagen (" + r.status + ")."); } return r.json(); })
                .then(function (data) {
                    var result = $("#ausfall-result", wizard);
                    result.textContent = data.message;
                    result.className = data.success ? "alert success" : "form-error";
                    result.hidden = false;
                    sendButton.disabled = data.success;
                })
                .catch(function (err) { showError(err.message); sendButton.disabled = false; })
                .then(function () { loading(false); });
        });
        show(0);
    }

    // Daily-choice history: detail overlay with rows and a simple line chart.
    var historyData = $("#history-detail-data");
    var historyOverlay = $("#history-detail-overlay");
    if (historyData && historyOverlay) {
        var offerings = JSON.parse(historyData.textContent || "[]");
        var closeHistory = function () { historyOverlay.hidden = true; };
        $$("[data-history-detail-close]").forEach(function (b) { b.addEventListener("click", closeHistory); });
        historyOverlay.addEventListener("click", function (e) { if (e.target === historyOverlay) { closeHistory(); } });
        $$("[data-history-detail]").forEach(function (button) {
            button.addEventListener("click", function () {
                var id = Number(button.getAttribute("data-history-detail"));
                var o = offerings.filter(function (x) { return x.offeringExternalId === id; })[0];
                if (!o) { return; }
                $("#history-detail-kicker").textContent = o.dayLabel;
                $("#history-detail-title").textContent = o.acronym + " – " + o.name;
                $("#history-detail-sub").textContent = "Ø " + o.averageLabel + " Kinder · Auslastung " + o.fillLabel;
                $("#history-detail-rows").innerHTML = o.points.map(function (p) {
                    return "<tr><td>" + escapeHtml(p.dateLabel) + "</td><td>" + (p.notHeld ? "–" : p.count) + "</td><td>" + (p.notHeld ? "fand nicht statt" : "stattgefunden") + "</td></tr>";
                }).join("");
                var held = o.points.filter(function (p) { return !p.notHeld; });
                var chart = $("#history-detail-chart");
                var max = Math.max.apply(null, [1].concat(held.map(function (p) { return p.count; })));
                var coords = held.map(function (p, i) {
                    var x = held.length === 1 ? 320 : 20 + i * 600 / (held.length - 1);
                    var y = 180 - p.count * 160 / max;
                    return x.toFixed(1) + "," + y.toFixed(1);
                });
                chart.innerHTML = "<line x1=\"20\" y1=\"180\" x2=\"620\" y2=\"180\" stroke=\"#c5ccd4\"/>" +
                    "<polyline fill=\"none\" stroke=\"#1769aa\" stroke-width=\"3\" points=\"" + coords.join(" ") + "\"/>" +
                    coords.map(function (c) { var xy = c.split(","); return "<circle cx=\"" + xy[0] + "\" cy=\"" + xy[1] + "\" r=\"4\" fill=\"#1769aa\"/>"; }).join("");
                $("#history-detail-chart-hint").textContent = held.length === 0 ? "Keine stattgefundenen Termine im Zeitraum." : "Höchstwert: " + max + " Kinder";
                historyOverlay.hidden = false;
            });
        });
    }

    // Escape closes any open overlay.
    document.addEventListener("keydown", function (e) {
        if (e.key !== "Escape") { return; }
        $$(".child-modal-overlay").forEach(function (o) { o.hidden = true; });
    });
})();
