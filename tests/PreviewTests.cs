/*
 * Renders HtmlGenerator's page in headless Chromium with test scripts and checks the dumped DOM.
 * Script builds a small script with two roles. RenderPage injects a harness that swaps the
 * WebView2 message channel for a recorder that writes each posted message into #posted, so the
 * messages MainWindow would receive show up as text in the DOM. Each test then checks the markup
 * for layout, cover and roles, or the posted JSON for edits and row actions.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Scriptia;
using Xunit;

namespace Scriptia.Tests
{
    public class PreviewTests
    {
        /// <summary>
        /// Two roles, each with a colour and actor name, and one dialogue block per role; callers
        /// pick the paper size and whether the cover page shows.
        /// </summary>
        private static ScriptData Script(string paperSize, bool showCoverPage)
        {
            var data = new ScriptData { ShowCoverPage = showCoverPage, CoverText = "夏の夜の夢" };
            data.Meta.PaperSize = paperSize;
            data.Characters.Add(new Character { Id = "c1", Name = "ハーミア", Color = "LightPink", ActorName = "佐藤花子" });
            data.Characters.Add(new Character { Id = "c2", Name = "ライサンダー", Color = "LightBlue", ActorName = "鈴木一郎" });
            data.Blocks.Add(new Block { Id = "b1", CharacterId = "c1", Text = "森へ行きましょう" });
            data.Blocks.Add(new Block { Id = "b2", CharacterId = "c2", Text = "月が出ている" });
            return data;
        }

        // HtmlGenerator のページに台本を渡して headless Chromium で描画し、script を実行した後の DOM を返す。
        // window.chrome.webview は送られた通知を #posted に書き足す記録係に置き換える。
        private static string RenderPage(ScriptData data, string script = "")
        {
            string dir = Directory.CreateTempSubdirectory("scriptia").FullName;
            // Replaces the page's closing body tag, so this runs after the page's own scripts and
            // can call render with no focus. The C# \\n becomes a JS \n, so each message lands on
            // its own line, which the regex tests rely on.
            string harness = "<pre id='posted'></pre><script>"
                + "window.chrome = window.chrome || {};"
                + "window.chrome.webview = { postMessage: m => document.getElementById('posted').textContent += m + '\\n' };"
                + "render(" + JsonSerializer.Serialize(data, ScriptData.JsonOptions) + ", null, null);"
                + script + "</script></body>";
            string page = Path.Combine(dir, "page.html");
            // The harness re-adds </body>, so the page stays closed.
            File.WriteAllText(page, HtmlGenerator.GetHtmlSource().Replace("</body>", harness));

            // Requires Chromium at this fixed path on the test machine.
            var psi = new ProcessStartInfo("/usr/bin/chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
            // --dump-dom prints the serialised DOM to stdout after load; the profile lives inside
            // the temp directory, so it is removed with it.
            foreach (string arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--user-data-dir=" + Path.Combine(dir, "profile"), "--dump-dom", "file://" + page })
            {
                psi.ArgumentList.Add(arg);
            }
            using (var chromium = Process.Start(psi))
            {
                // Stderr is drained asynchronously so that a full error pipe cannot block the
                // process while stdout is read to the end.
                chromium.BeginErrorReadLine();
                string dom = chromium.StandardOutput.ReadToEnd();
                chromium.WaitForExit();
                Directory.Delete(dir, true);
                return dom;
            }
        }

        [Fact]
        public void PreviewShowsRowsInSpreadsAndPostsEdits()
        {
            // B4 gives the two-page spread with a gutter; the script edits b2's dialogue and fires
            // input as typing would.
            string dom = RenderPage(Script("B4", false),
                "const d = document.querySelector(\".row[data-id='b2'] .dialogue-area\");"
                + "d.innerText = '星が出ている'; d.dispatchEvent(new Event('input'));");

            Assert.Contains(">ハーミア<", dom);
            Assert.Contains(">森へ行きましょう<", dom);
            Assert.Contains(">ライサンダー<", dom);
            Assert.Contains("class=\"gutter\"", dom);
            // The undo point must be posted along with the update, matching MainWindow's
            // saveHistory case.
            Assert.Contains("{\"type\":\"saveHistory\"}", dom);
            Assert.Contains("{\"type\":\"updateText\",\"id\":\"b2\",\"text\":\"星が出ている\"}", dom);
        }

        [Fact]
        public void PastedAndImeTextReachesTheHostWithAnUndoPoint()
        {
            // Replaces the selected role text by a plain-text paste event.
            string paste = "const r = document.querySelector(\".row[data-id='b1'] .role-area\"); r.focus();"
                + "getSelection().selectAllChildren(r); const t = new DataTransfer(); t.setData('text/plain', 'パック');"
                + "r.dispatchEvent(new ClipboardEvent('paste', { clipboardData: t, bubbles: true }));";
            // Changes the text during an IME composition, then ends it.
            string ime = "const d = document.querySelector(\".row[data-id='b2'] .dialogue-area\"); d.focus();"
                + "d.dispatchEvent(new CompositionEvent('compositionstart', { bubbles: true }));"
                + "d.innerText = '星'; d.dispatchEvent(new Event('input'));"
                + "d.dispatchEvent(new CompositionEvent('compositionend', { bubbles: true }));";

            // The regex requires the update message on the line right after a saveHistory line.
            Assert.Matches("saveHistory.*\\n.*\"updateRole\",\"id\":\"b1\",\"text\":\"パック\"", RenderPage(Script("B4", false), paste));
            Assert.Matches("saveHistory.*\\n.*\"updateText\",\"id\":\"b2\",\"text\":\"星\"", RenderPage(Script("B4", false), ime));
        }

        [Fact]
        public void SinglePagesAndCoverWithCastList()
        {
            // A4 uses single pages without a gutter; with the cover on, the cover text and cast
            // list with the actor names appear.
            string dom = RenderPage(Script("A4", true));

            Assert.DoesNotContain("class=\"gutter\"", dom);
            Assert.Contains("class=\"sheet A4\"", dom);
            Assert.Contains(">夏の夜の夢<", dom);
            Assert.Contains(">・ハーミア<", dom);
            Assert.Contains(">佐藤花子<", dom);
            Assert.Contains(">鈴木一郎<", dom);
            Assert.Contains(">月が出ている<", dom);
            // A lower-case paper name still yields the upper-case sheet class.
            Assert.Contains("class=\"sheet A3\"", RenderPage(Script("a3", true)));
        }

        [Fact]
        public void RowActionsPostWhatTheMainWindowHandles()
        {
            // Ctrl+Enter, a double click and a mousedown, matching the insertBlockBelow,
            // toggleAlign and focus cases of MainWindow.
            string dom = RenderPage(Script("B4", false),
                "const row = id => document.querySelector(`.row[data-id='${id}']`);"
                + "row('b1').querySelector('.dialogue-area').dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', ctrlKey: true }));"
                + "row('b1').querySelector('.dialogue-area').dispatchEvent(new MouseEvent('dblclick'));"
                + "row('b2').querySelector('.role-area').dispatchEvent(new MouseEvent('mousedown'));");

            Assert.Contains("{\"type\":\"insertBlockBelow\",\"id\":\"b1\"}", dom);
            Assert.Contains("{\"type\":\"toggleAlign\",\"id\":\"b1\"}", dom);
            Assert.Contains("{\"type\":\"focus\",\"id\":\"b2\",\"part\":\"role\"}", dom);
        }

        [Fact]
        public void CustomRolesActorNamesAndNotes()
        {
            ScriptData data = Script("B4", false);
            data.Meta.Layout.ShowActorName = true;
            data.Meta.Layout.PrintNotes = false;
            // b1 belongs to the pink character but uses the other role's name as its custom role.
            data.Blocks[0].CustomRole = "ライサンダー";
            data.Blocks[1].Note = "間をとる";
            data.Blocks.Add(new Block { Id = "b3", Type = "togaki", CharacterId = "c1", CustomRole = "", Text = "二人去る" });

            string dom = RenderPage(data);

            // The custom role takes that named character's colour (lightblue) and actor name, not
            // those of the block's CharacterId.
            Assert.Matches("data-id=\"b1\"[^>]*><div class=\"role-area\"[^>]*background-color: lightblue;[^>]*>ライサンダー<div class=\"actor-name-overlay\">鈴木一郎<", dom);
            Assert.Contains("<div class=\"note-text\"", dom);
            Assert.Contains(">間をとる<", dom);
            // Dumped attributes use double quotes; the watermark class stays while IsPro is false,
            // and PrintNotes false adds no-print-notes.
            Assert.Contains("<body class=\"show-watermark no-print-notes\"", dom);
            Assert.Matches("class=\"row togaki\" data-id=\"b3\".*>二人去る<", dom);
        }
    }
}
