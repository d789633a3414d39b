/*
 * Client script of the Markdown editor. AblageEditor.Render inlines it after every editor form, so
 * it can run more than once on a page, and it sets up each form[data-abe] only once. It shows the
 * hidden toolbar, runs the toolbar commands and keys on the textarea, switches the desk between
 * write, split and preview, and opens the help panel. The status line and word count stay up to
 * date. While the preview pane is visible, a pause in typing posts the form's own fields with
 * action=preview and live=1 to the page's address. AblageEditor.Live answers that post with
 * {"html": ...}. Without this script the form still saves and previews through its submit buttons.
 */
(function () {
    "use strict";

    // A list item at the start of a line: indentation, marker (a bullet, or digits followed by "."
    // or ")"), spaces, and an optional task box. These are the markers AblageMarkdown reads.
    var ITEM = /^(\s*)([-*+•]|\d{1,4}[.)])(\s+)(\[[ xX]\]\s+)?/;
    var LIST = /^([-*+•]|\d{1,4}[.)])\s+(\[[ xX]\]\s+)?/;
    var HEAD = /^#{1,6}\s+/;

    // Line commands: the prefix they add, the family of markers they replace, and the test that a
    // line already has their own marker. When every line has it, the command takes it off again.
    var LINE = {
        h1: ["# ", HEAD, /^#\s/], h2: ["## ", HEAD, /^##\s/], h3: ["### ", HEAD, /^###\s/],
        ul: ["- ", LIST, /^[-*+•]\s+(?!\[[ xX]\]\s)/], ol: ["1. ", LIST, /^\d{1,4}[.)]\s+(?!\[[ xX]\]\s)/],
        task: ["- [ ] ", LIST, /^([-*+•]|\d{1,4}[.)])\s+\[[ xX]\]\s/], quote: ["> ", /^>\s?/, /^>/]
    };
    // Inline commands: the marker put on both sides of the selection or of the placeholder word.
    var WRAP = { bold: "**", italic: "*", code: "`" };

    function setup(form) {
        // The class doubles as the mark that this form is already set up.
        if (form.classList.contains("abe-js")) return;
        var words = JSON.parse(form.getAttribute("data-words") || "{}");
        var text = form.querySelector("textarea[name=text]");
        var desk = form.querySelector("[data-abe-desk]");
        var show = form.querySelector("[data-abe-show]");
        var prevnote = form.querySelector("[data-abe-prevnote]");
        var status = form.querySelector("[data-abe-status]");
        var count = form.querySelector("[data-abe-count]");
        var help = form.querySelector("[data-abe-helppanel]");
        var helpButton = form.querySelector("[data-abe-help]");
        var save = form.querySelector("[data-abe-save]");
        // shown is the text that the preview pane shows, and sent numbers the preview requests so
        // that only the answer to the latest one is used.
        var shown = text.defaultValue, sent = 0, timer = 0;

        form.classList.add("abe-js");
        form.classList.toggle("is-dirty", form.hasAttribute("data-abe-dirty"));
        form.querySelectorAll("[data-abe-js]").forEach(function (el) { el.hidden = false; });
        form.querySelectorAll("[data-abe-nojs]").forEach(function (el) { el.hidden = true; });
        help.hidden = true;

        function countWords() {
            var n = text.value.split(/\s+/).filter(function (w) { return /[\p{L}\p{N}]/u.test(w); }).length;
            count.textContent = (n === 1 ? words.word : words.words).replace("{0}", n);
        }

        function previewVisible() {
            return desk.getAttribute("data-view") !== "write";
        }

        function changed() {
            form.classList.add("is-dirty");
            status.textContent = words.unsaved;
            countWords();
            clearTimeout(timer);
            if (previewVisible()) timer = setTimeout(preview, 500);
        }

        // The form has buttons named "action", which hide form.action, so the address is the
        // page's own.
        function preview() {
            clearTimeout(timer);
            var body = new URLSearchParams(new FormData(form)), value = text.value, mine = ++sent;
            body.set("action", "preview");
            body.set("live", "1");
            form.classList.add("is-rendering");
            fetch(location.href, { method: "POST", body: body, headers: { Accept: "application/json" } })
                .then(function (r) { if (!r.ok) throw new Error(r.status); return r.json(); })
                .then(function (answer) {
                    if (typeof answer.html !== "string") throw new Error("no html");
                    if (mine !== sent) return;
                    show.innerHTML = answer.html;
                    shown = value;
                    prevnote.hidden = true;
                })
                .catch(function () {
                    if (mine !== sent) return;
                    prevnote.textContent = words.previewFailed;
                    prevnote.hidden = false;
                })
                .then(function () { if (mine === sent) form.classList.remove("is-rendering"); });
        }

        function setView(name) {
            desk.setAttribute("data-view", name);
            form.querySelectorAll("[data-abe-view]").forEach(function (b) {
                b.setAttribute("aria-pressed", String(b.getAttribute("data-abe-view") === name));
            });
            if (name !== "write" && text.value !== shown) preview();
        }

        // Replaces the text from..to with str and selects a..b. execCommand keeps the browser's
        // undo history; where it does nothing (the textarea hidden in preview) setRangeText does.
        function put(from, to, str, a, b) {
            text.focus();
            text.setSelectionRange(from, to);
            var done = from === to && !str || document.execCommand(str ? "insertText" : "delete", false, str);
            if (!done) text.setRangeText(str, from, to);
            text.setSelectionRange(a, b);
            changed();
        }

        // The whole lines that the selection touches; a selection ending at a line start leaves
        // that line out.
        function lines() {
            var v = text.value, a = text.selectionStart, b = text.selectionEnd;
            if (b > a && v[b - 1] === "\n") b--;
            var from = a ? v.lastIndexOf("\n", a - 1) + 1 : 0, to = v.indexOf("\n", b);
            if (to < 0) to = v.length;
            return { from: from, to: to, list: v.slice(from, to).split("\n"), range: a !== b };
        }

        function lineCommand(cmd) {
            var r = lines(), rule = LINE[cmd], n = 0;
            // In a selection of several lines the blank ones stay blank.
            var skip = function (l) { return r.list.length > 1 && !l.trim(); };
            var off = r.list.every(function (l) { return skip(l) || rule[2].test(l.trimStart()); });
            var out = r.list.map(function (l) {
                if (skip(l)) return l;
                var indent = l.match(/^\s*/)[0], body = l.slice(indent.length).replace(rule[1], "");
                return indent + (off ? "" : cmd === "ol" ? ++n + ". " : rule[0]) + body;
            }).join("\n");
            var end = r.from + out.length;
            put(r.from, r.to, out, r.range ? r.from : end, end);
        }

        // The selection is trimmed first, since "** a**" is not bold.
        function trimmed() {
            var v = text.value, a = text.selectionStart, b = text.selectionEnd;
            while (a < b && /\s/.test(v[a])) a++;
            while (b > a && /\s/.test(v[b - 1])) b--;
            return { a: a, b: b, inner: v.slice(a, b) };
        }

        function wrap(cmd) {
            var s = trimmed(), m = WRAP[cmd], inner = s.inner || words[cmd];
            put(s.a, s.b, m + inner + m, s.a + m.length, s.a + m.length + inner.length);
        }

        // With a selection it becomes the link text and the address is selected; otherwise the
        // placeholder link text is selected.
        function link() {
            var s = trimmed(), label = s.inner || words.linkText, url = "https://";
            var at = s.inner ? s.a + label.length + 3 : s.a + 1;
            put(s.a, s.b, "[" + label + "](" + url + ")", at, at + (s.inner ? url.length : label.length));
        }

        // Inserts str after the current line as a block of its own, with a blank line before and
        // after it, and selects first..last inside it.
        function block(str, first, last) {
            var v = text.value, end = v.indexOf("\n", text.selectionEnd);
            if (end < 0) end = v.length;
            var head = v.slice(0, end);
            var pre = !head || /\n\n$/.test(head) ? "" : /\n$/.test(head) ? "\n" : "\n\n";
            var post = /^\n\n/.test(v.slice(end)) ? "" : "\n";
            var at = end + pre.length;
            put(end, end, pre + str + post, at + first, at + last);
        }

        function table() {
            var c = words.column;
            var t = "| " + c + " 1 | " + c + " 2 |\n| --- | --- |\n|  |  |";
            block(t, 2, 2 + c.length + 2);
        }

        function run(cmd) {
            if (LINE[cmd]) lineCommand(cmd);
            else if (WRAP[cmd]) wrap(cmd);
            else if (cmd === "link") link();
            else if (cmd === "table") table();
            else if (cmd === "rule") block("---", 3, 3);
        }

        // Enter after a list marker starts the next item; on an empty item it ends the list by
        // clearing the marker.
        function enter() {
            var v = text.value, a = text.selectionStart;
            if (a !== text.selectionEnd) return false;
            var from = a ? v.lastIndexOf("\n", a - 1) + 1 : 0, m = ITEM.exec(v.slice(from, a));
            if (!m) return false;
            var to = v.indexOf("\n", a);
            if (to < 0) to = v.length;
            if (!v.slice(from + m[0].length, to).trim()) {
                put(from, to, "", from, from);
                return true;
            }
            var marker = /\d/.test(m[2]) ? (parseInt(m[2], 10) + 1) + m[2].slice(-1) : m[2];
            var next = "\n" + m[1] + marker + m[3] + (m[4] ? "[ ] " : "");
            put(a, a, next, a + next.length, a + next.length);
            return true;
        }

        // Tab indents the list items that the selection touches by one level (two spaces), and
        // Shift+Tab outdents them. Outside a list Tab keeps moving the focus.
        function tab(back) {
            var r = lines();
            if (!r.list.some(function (l) { return ITEM.test(l); })) return false;
            if (!r.list.every(function (l) { return !l.trim() || ITEM.test(l); })) return false;
            var out = r.list.map(function (l) {
                return !l.trim() ? l : back ? l.replace(/^( {1,2}|\t)/, "") : "  " + l;
            }).join("\n");
            var a = text.selectionStart, end = r.from + out.length;
            var at = Math.max(r.from, a + (back ? out.length - (r.to - r.from) : 2));
            put(r.from, r.to, out, r.range ? r.from : at, r.range ? end : at);
            return true;
        }

        form.addEventListener("click", function (e) {
            var b = e.target.closest("[data-abe-cmd], [data-abe-view], [data-abe-help]");
            if (!b) return;
            if (b.hasAttribute("data-abe-cmd")) run(b.getAttribute("data-abe-cmd"));
            else if (b.hasAttribute("data-abe-view")) setView(b.getAttribute("data-abe-view"));
            else {
                help.hidden = !help.hidden;
                helpButton.setAttribute("aria-expanded", String(!help.hidden));
            }
        });

        // Ctrl+S anywhere in the form clicks the save button, so action=save is posted with it.
        form.addEventListener("keydown", function (e) {
            if ((e.ctrlKey || e.metaKey) && !e.altKey && !e.shiftKey && e.key.toLowerCase() === "s") {
                e.preventDefault();
                save.click();
            }
        });

        text.addEventListener("keydown", function (e) {
            var mod = e.ctrlKey || e.metaKey, key = e.key.toLowerCase();
            var keyed = { b: "bold", i: "italic", k: "link" }[key];
            if (mod && !e.altKey && !e.shiftKey && keyed) {
                e.preventDefault();
                run(keyed);
            } else if (e.key === "Enter" && !mod && !e.altKey && !e.shiftKey && !e.isComposing) {
                if (enter()) e.preventDefault();
            } else if (e.key === "Tab" && !mod && !e.altKey) {
                if (tab(e.shiftKey)) e.preventDefault();
            }
        });

        text.addEventListener("input", changed);
        countWords();
        setView(desk.getAttribute("data-view") || "write");
    }

    document.querySelectorAll("form[data-abe]").forEach(setup);
})();
