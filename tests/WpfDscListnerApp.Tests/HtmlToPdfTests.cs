/*
 * Converts an HTML report through DscProcessing.HtmlToPdfConversion and checks the PDF with
 * pdfinfo and pdftotext, run through SigningTests.Run, whose text output is compared. A second
 * test makes wkhtmltopdf fail and expects an unconverted result carrying its error text, plus a
 * logged entry.
 */
using System.IO;
using System.Linq;
using DscListnerApp;
using DscListnerApp.ClassFiles;
using pc.WkHtmlPort;
using Xunit;

namespace WpfDscListnerApp.Tests
{
    // Job 8: HTML becomes a PDF through wkhtmltopdf (run headless, QT_QPA_PLATFORM=offscreen or xvfb-run).
    public class HtmlToPdfTests
    {
        private static HtmlToPdfBody Body()
        {
            // Forty 20-pixel paragraphs fill more than one landscape page; the first test expects
            // exactly two.
            string paragraphs = string.Concat(Enumerable.Range(1, 40).Select(i => "<p style='font-size:20px'>Paragraph " + i + "</p>"));
            return new HtmlToPdfBody
            {
                documentId = "html-1", documentTextData = "<html><body>" + paragraphs + "</body></html>", documentTitle = "Report",
                pageSize = PaperSize.A4, pageOrientation = Orientation.LANDSCAPE, addPageNumber = true,
                pageNumberPosition = PageNumberPosition.FooterRight, projectStatus = ProjectStatus.Registered
            };
        }

        [Fact]
        public void ConvertsToLandscapePagesNumberedAtFooterRight()
        {
            PdfConvertedDocument converted = new DscProcessing().HtmlToPdfConversion(Body());
            Assert.True(converted.isDocumentConverted, converted.message + " " + converted.reason);
            Assert.Equal(2, converted.pageCount);
            Assert.Equal("application/pdf", converted.documentMimeType);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, converted.documentData);
            // pdfinfo reports A4 landscape as 842 by 595 points.
            Assert.Contains("842 x 595 pts (A4)", SigningTests.Run("pdfinfo", file));
            for (int page = 1; page <= 2; page++)
            {
                // The crop covers the right half (x 421 to 842) and the bottom 50 points (y 545 to
                // 595, counted from the top); the footer, 25 points above the bottom and
                // right-aligned at x 806, falls inside it.
                string footerRight = SigningTests.Run("pdftotext", "-f " + page + " -l " + page + " -x 421 -y 545 -W 421 -H 50 " + file + " -");
                Assert.Equal("Page " + page + " of 2", footerRight.Trim());
                // The left half of the same strip must hold no page number.
                string footerLeft = SigningTests.Run("pdftotext", "-f " + page + " -l " + page + " -x 0 -y 545 -W 421 -H 50 " + file + " -");
                Assert.DoesNotContain("Page", footerLeft);
            }
        }

        [Fact]
        public void FailedWkHtmlToPdfRunIsNotConvertedAndLogged()
        {
            HtmlToPdfBody body = Body();
            // A negative margin reaches wkhtmltopdf as "--margin-top -10mm", which is expected to
            // make it fail with an error naming that option.
            body.documentMarginTop = -10;
            PdfConvertedDocument converted = new DscProcessing().HtmlToPdfConversion(body);
            Assert.False(converted.isDocumentConverted);
            Assert.Contains("--margin-top", converted.reason);
            Assert.Contains("HtmlToPdfConversion", File.ReadAllText(System.AppDomain.CurrentDomain.BaseDirectory + "Error.log"));
        }
    }
}
