/*
 * Runs ReadyScript inside headless Chromium on small temporary pages and reads the results back
 * from the dumped DOM. Each page evaluates the script twice and records both results, plus a click
 * counter, as attributes on body. The test asserts readiness and clicks for a page path without a
 * button, a visible or hidden register button, and a premium notice layer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Job 12: ReadyScript evaluated in Debian's headless Chromium on small pages, as the
    /// program's browser evaluates it; each page writes the results into its own DOM.
    /// </summary>
    public class ReadyScriptTests
    {
        /// <summary>
        /// relativePath becomes the page's file URL, so the script sees that path. The result reads
        /// "first,second clicks=N".
        /// </summary>
        private static string Evaluate(string relativePath, string body)
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string page = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            // Both results are joined with a comma into data-ready, showing whether a second
            // evaluation agrees with the first.
            File.WriteAllText(page, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body data-clicks=\"0\">" + body +
                "<script>var results = [(" + RegistrationConfirmationAutomation.ReadyScript + "), (" + RegistrationConfirmationAutomation.ReadyScript + ")];" +
                "document.body.setAttribute('data-ready', results.join(','));</script></body></html>");
            // A separate profile folder under the temporary root keeps each run apart, and it is
            // removed along with the page.
            var start = new ProcessStartInfo("chromium",
                "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                "--user-data-dir=\"" + Path.Combine(root, "profile") + "\" --dump-dom \"file://" + page + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // stderr is drained asynchronously while stdout is read to the end, so Chromium
                // cannot stall on a full error pipe.
                process.ErrorDataReceived += delegate { };
                process.BeginErrorReadLine();
                string dom = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Directory.Delete(root, true);
                // Expects data-clicks before data-ready in the dumped body tag, the order in which
                // the page sets them. On no match, the whole DOM is shown in the failure.
                Match match = Regex.Match(dom, "data-clicks=\"(\\d+)\"[^>]*data-ready=\"([^\"]*)\"");
                Assert.True(match.Success, dom);
                return match.Groups[2].Value + " clicks=" + match.Groups[1].Value;
            }
        }

        [Fact]
        public void ReportsReadinessAndClicksThroughThePremiumNotice()
        {
            // The sell_regist path counts as ready with no button at all. regist.html is ready
            // only with a visible reg_submit.
            Assert.Equal("true,true clicks=0", Evaluate("myroom/sell/sell_regist.html", ""));
            Assert.Equal("true,true clicks=0", Evaluate("regist.html", "<button id=\"reg_submit\">등록</button>"));
            Assert.Equal("false,false clicks=0", Evaluate("regist.html", "<button id=\"reg_submit\" style=\"display:none\">등록</button>"));
            // With the premium notice present, both evaluations report not ready, yet its confirm
            // button is clicked only once across the two calls.
            Assert.Equal("false,false clicks=1", Evaluate("regist.html",
                "<div class=\"layer\"><p>프리미엄 등록안내</p><button onclick=\"document.body.dataset.clicks++\"> 확인 </button></div>" +
                "<button id=\"reg_submit\">등록</button>"));
        }
    }
}
