// TenantSupport365: the behaviour the pages ask for with data-* attributes, and the API button.
(function () {
    "use strict";

    // data-busy: the busy text, with a spinner, on a button or link while the page is on its way.
    function busy(el, text) {
        if (!el) return;
        el.dataset.idle = el.innerHTML;
        el.innerHTML = '<span class="spinner-border spinner-border-sm me-1" aria-hidden="true"></span>';
        el.appendChild(document.createTextNode(text));
        el.classList.add("disabled");
        if (el.tagName === "BUTTON") el.disabled = true;
    }

    // data-confirm on a form: asked before it is sent; data-busy on a form: its submit buttons show it.
    document.addEventListener("submit", function (e) {
        var form = e.target;
        if (form.dataset.confirm && !confirm(form.dataset.confirm)) { e.preventDefault(); return; }
        if (form.dataset.busy) {
            // Disabled only after this event, so the button still sends the form.
            var buttons = form.querySelectorAll("button[type=submit], button:not([type])");
            setTimeout(function () { buttons.forEach(function (b) { busy(b, form.dataset.busy); }); });
        }
    });

    // data-confirm on a button or link: asked before its click does anything; data-busy on a link.
    document.addEventListener("click", function (e) {
        var el = e.target.closest("a[data-confirm], button[data-confirm], a[data-busy]");
        if (!el) return;
        if (el.dataset.confirm && !confirm(el.dataset.confirm)) { e.preventDefault(); e.stopImmediatePropagation(); return; }
        if (el.dataset.busy && el.tagName === "A" && !e.defaultPrevented) busy(el, el.dataset.busy);
    }, true);

    // Back to a page from the browser's cache: the buttons are as they were before.
    window.addEventListener("pageshow", function (e) {
        if (!e.persisted) return;
        document.querySelectorAll("[data-idle]").forEach(function (el) {
            el.innerHTML = el.dataset.idle;
            el.removeAttribute("data-idle");
            el.classList.remove("disabled");
            el.disabled = false;
        });
    });

    // data-toggle-target="#id" with data-toggle-show: a checkbox or radio shows the target when it is
    // checked and data-toggle-show is "true", or unchecked and "false"; a select shows it when its value
    // is one of data-toggle-show (comma-separated). Fields in a hidden target are disabled, so they
    // aren't sent.
    function toggle(el) {
        var target = document.querySelector(el.dataset.toggleTarget);
        if (!target) return;
        var show = el.dataset.toggleShow || "true", visible;
        if (el.tagName === "SELECT") visible = show.split(",").indexOf(el.value) >= 0;
        else visible = el.checked === (show === "true");
        target.classList.toggle("d-none", !visible);
        target.querySelectorAll("input, select, textarea").forEach(function (f) { f.disabled = !visible; });
    }
    document.addEventListener("change", function (e) {
        var el = e.target;
        // The other radios of the group get no change event of their own; the chosen one decides last.
        if (el.type === "radio") {
            document.querySelectorAll("input[type=radio][data-toggle-target]").forEach(function (r) {
                if (r.name === el.name && r !== el) toggle(r);
            });
        }
        if (el.dataset && el.dataset.toggleTarget) toggle(el);
    });
    document.querySelectorAll("[data-toggle-target]").forEach(toggle);

    // data-gdap-mail="approval link" with data-customer: copies the approval e-mail of the _GdapMail
    // partial (#ts-gdap-mail), with {customer} and {link} filled in.
    function copy(text) {
        if (navigator.clipboard && window.isSecureContext) return navigator.clipboard.writeText(text);
        // Over plain http the clipboard API is missing; a selected text area is copied instead.
        var area = document.createElement("textarea");
        area.value = text;
        area.style.position = "fixed";
        area.style.opacity = "0";
        document.body.appendChild(area);
        area.select();
        var ok = document.execCommand("copy");
        area.remove();
        return ok ? Promise.resolve() : Promise.reject();
    }
    document.addEventListener("click", function (e) {
        var button = e.target.closest("[data-gdap-mail]");
        var mail = document.getElementById("ts-gdap-mail");
        if (!button || !mail) return;
        var text = (mail.value || mail.textContent).split("\n").map(function (l) { return l.trim(); }).join("\n").trim()
            .split("{customer}").join(button.dataset.customer || "")
            .split("{link}").join(button.dataset.gdapMail);
        var label = button.innerHTML;
        copy(text).then(function () {
            button.textContent = "✔ " + button.textContent.replace(/^\S+\s/, "");
            setTimeout(function () { button.innerHTML = label; }, 2000);
        }, function () { prompt("", text); });
    });

    // The API button (#ts-api): the number of Microsoft API calls in #ts-api-count, every five
    // seconds from /activity; a click shows the latest calls in #ts-api-popup.
    var api = document.getElementById("ts-api"), count = document.getElementById("ts-api-count"),
        popup = document.getElementById("ts-api-popup");
    if (!api || !popup) return;
    var entries = [], last = 0;

    function cell(row, text, css) {
        var td = row.insertCell();
        td.textContent = text;
        if (css) td.className = css;
    }
    function render() {
        var table = document.createElement("table");
        table.className = "table table-sm small mb-0";
        entries.forEach(function (a) {
            var row = table.insertRow();
            cell(row, new Date(a.at).toLocaleTimeString(), "text-nowrap text-body-secondary");
            cell(row, a.customer, "text-nowrap");
            cell(row, a.method + " " + a.url, "ts-api-url");
            cell(row, a.status || "–", a.status >= 200 && a.status < 400 ? "text-success" : "text-danger");
            cell(row, a.ms + " ms", "text-nowrap text-end text-body-secondary");
        });
        popup.replaceChildren(entries.length ? table : document.createTextNode("–"));
    }
    function poll() {
        fetch("/activity?after=" + last, { credentials: "same-origin" })
            .then(function (r) { return r.ok ? r.json() : null; })
            .then(function (a) {
                if (!a) return;
                if (count) count.textContent = a.count;
                entries = a.entries.concat(entries)
                    .sort(function (x, y) { return y.n - x.n; })
                    .filter(function (x, i, all) { return i === 0 || x.n !== all[i - 1].n; })
                    .slice(0, 100);
                if (entries.length) last = entries[0].n;
                if (!popup.hidden) render();
            })
            .catch(function () { })
            .finally(function () { setTimeout(poll, 5000); });
    }
    api.addEventListener("click", function (e) {
        e.preventDefault();
        popup.hidden = !popup.hidden;
        if (!popup.hidden) render();
    });
    document.addEventListener("click", function (e) {
        if (!popup.hidden && !popup.contains(e.target) && !api.contains(e.target)) popup.hidden = true;
    });
    document.addEventListener("keydown", function (e) { if (e.key === "Escape") popup.hidden = true; });
    poll();
})();
