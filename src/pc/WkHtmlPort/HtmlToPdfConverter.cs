using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace pc.WkHtmlPort
{
    /// <summary>
    /// Converts HTML to PDF with the wkhtmltopdf program found on the PATH
    /// </summary>
    class HtmlToPdfConverter
    {
        /// <summary>
        /// Hands the HTML to wkhtmltopdf on its standard input and reads the PDF from its standard output.
        /// A DPI or margin (millimetres) of 0 leaves wkhtmltopdf's own default.
        /// </summary>
        public static byte[] Convert(string html, PaperSize pageSize, Orientation orientation, int dpi,
            float marginTop, float marginBottom, float marginLeft, float marginRight, string title)
        {
            StringBuilder arguments = new StringBuilder("-q --encoding utf-8 --page-size " + pageSize);
            arguments.Append(orientation == Orientation.LANDSCAPE ? " --orientation Landscape" : " --orientation Portrait");
            if (dpi != 0)
                arguments.Append(" --dpi " + dpi);
            AddMargin(arguments, "--margin-top", marginTop);
            AddMargin(arguments, "--margin-bottom", marginBottom);
            AddMargin(arguments, "--margin-left", marginLeft);
            AddMargin(arguments, "--margin-right", marginRight);
            if (!string.IsNullOrEmpty(title))
                arguments.Append(" --title \"" + title.Replace("\"", "\\\"") + "\"");
            arguments.Append(" - -");

            ProcessStartInfo info = new ProcessStartInfo("wkhtmltopdf", arguments.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            using (MemoryStream pdf = new MemoryStream())
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                Task output = process.StandardOutput.BaseStream.CopyToAsync(pdf);
                try
                {
                    using (StreamWriter input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                    {
                        input.Write(html);
                    }
                }
                catch (IOException)
                {
                    // wkhtmltopdf stopped before reading all of the HTML: its exit code and error text tell why.
                }
                output.Wait();
                process.WaitForExit();
                if (process.ExitCode != 0 || pdf.Length == 0)
                    throw new WkHtmlToPdfException(error.Result);
                return pdf.ToArray();
            }
        }

        private static void AddMargin(StringBuilder arguments, string option, float millimetres)
        {
            if (millimetres != 0)
                arguments.Append(" " + option + " " + millimetres.ToString(CultureInfo.InvariantCulture) + "mm");
        }
    }
}
