/*
 * Checks the trial path: the key is refused, IsPro stays false, and the generated page source
 * carries the watermark markup.
 */
using Scriptia;
using Xunit;

namespace Scriptia.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void TrialRefusesKeysAndWatermarksThePage()
        {
            Assert.False(LicenseManager.RegisterKey("ABCD-EFGH-IJKL-MNOP"));
            Assert.False(LicenseConfig.IsPro);

            string html = HtmlGenerator.GetHtmlSource();
            // Single quotes match the raw generator output, unlike the Chromium-dumped DOM in
            // PreviewTests.
            Assert.Contains("<body class='show-watermark'>", html);
            Assert.Contains("<div class='watermark-overlay'>", html);
        }
    }
}
