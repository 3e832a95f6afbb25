/*
 * Gathers stand-alone helpers for appending to log files, hex-encoding hashes, looking up MIME
 * types, finding the local IPv4 address, exporting a certificate, reading the application version
 * and rendering text to a PNG. The helpers share no state except clientIpRouteAddress, which only
 * GetClientIP reads. GenerateMd5Hash is the one instance method, so it needs a Utilities object,
 * while every other member is static. GenerateImageFromText hands its finished bitmap to
 * ImageToPngBytes for encoding.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DigitalSignApp
{
    class Utilities
    {
        // The address GetClientIP routes toward; a writable setting, so tests can point it at this machine.
        public static string clientIpRouteAddress = "8.8.8.8";

        public static void WriteLog(string msg)
        {
            // The log sits beside the application's base directory; each call opens the file in
            // append mode, writes one line and closes it again, so lines from separate calls never
            // overwrite each other.
            string logFile = AppDomain.CurrentDomain.BaseDirectory + "ServiceLog.log";

            using (StreamWriter writer = new StreamWriter(logFile, true))
            {
                // "hh" is a 12-hour clock, so the "tt" AM/PM marker is what tells morning entries
                // from evening ones.
                writer.WriteLine(DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + " : " + msg);
                writer.Close();
            }

        }
        public static void WriteErrorLog(string method, string msg)
        {
            // Uses the same one-line-per-call append as WriteLog, but writes to a separate file
            // and puts the method name before the bracketed timestamp.
            string logFile = AppDomain.CurrentDomain.BaseDirectory + "Error.log";

            using (StreamWriter writer = new StreamWriter(logFile, true))
            {
                writer.WriteLine(method + " (" + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + ") : " + msg);
                writer.Close();
            }

        }

        public string GenerateMd5Hash(string input)
        {
            var md5 = new MD5CryptoServiceProvider();
            // Encoding.Default is the machine's ANSI code page, so non-ASCII input can hash
            // differently on machines with different settings. The result is always 32 lowercase
            // hex characters.
            var hash = md5.ComputeHash(Encoding.Default.GetBytes(input));
            var builder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }
            return builder.ToString();
        }


        public static string GenerateSHA256(string strData)
        {
            // The text is hashed as UTF-8 bytes, and the 32-byte digest becomes 64 lowercase hex
            // characters, two per byte through "x2".
            var message = Encoding.UTF8.GetBytes(strData);
            SHA256Managed sha256 = new SHA256Managed();
            string hex = "";
            var hashValue = sha256.ComputeHash(message);
            foreach (var x in hashValue)
            {
                hex += string.Format("{0:x2}", x);
            }
            return hex;
        }

        /// <summary>
        /// Hashes the raw bytes without any text encoding, so
        /// GenerateSHA256(Encoding.UTF8.GetBytes(s)) returns the same string as GenerateSHA256(s).
        /// </summary>
        public static string GenerateSHA256(byte[] byteData)
        {
            SHA256Managed sha256 = new SHA256Managed();
            string hex = "";
            var hashValue = sha256.ComputeHash(byteData);
            foreach (var x in hashValue)
            {
                hex += string.Format("{0:x2}", x);
            }
            return hex;
        }

        public static string GetMimeType(string fileExtension)
        {
            string mimeType = "";
            // Matching ignores case and needs the leading dot: ".PDF" gives "application/pdf",
            // while "pdf" or any other extension falls through and returns the empty string. A
            // null argument throws at ToLower.
            switch (fileExtension.ToLower())
            {
                case ".pdf":
                    mimeType = "application/pdf";
                    break;

                case ".xml":
                    mimeType = "application/xml";
                    break;
            }

            return mimeType;
        }

        public static string GetClientIP()
        {
            string localIP = "";
            try
            {
                // Connecting a UDP socket sends no packet; it only makes the OS choose a route,
                // and LocalEndPoint then reports the local IPv4 address of the interface on that
                // route.
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect(clientIpRouteAddress, 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    localIP = endPoint.Address.ToString();
                }
            }
            catch
            {
            }

            // Any failure, such as no network route, is swallowed, and the method then returns the
            // empty string.
            return localIP;

        }

        public static string ExportToPEM(X509Certificate cert)
        {
            StringBuilder builder = new StringBuilder();

            // The result is the DER certificate as one unwrapped Base64 line followed by a
            // newline, with no BEGIN/END lines around it.
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert)));

            return builder.ToString();
        }

        //Identify version number
        public static Version GetApplicationVersion()
        {
            Version ver;

            // When the app is ClickOnce network-deployed, this takes the deployment's version;
            // otherwise it takes the executing assembly's version.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                System.Deployment.Application.ApplicationDeployment ad = System.Deployment.Application.ApplicationDeployment.CurrentDeployment;
                ver = ad.CurrentVersion;
            }
            else
            {
                ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }

            return ver;

        }

        public static byte[] GenerateImageFromText(string input)
        {
            // The 1x1 bitmap exists only to give a Graphics object for measuring the text in
            // 16-pixel Arial.
            Bitmap bitmap = new Bitmap(1, 1);
            Font font = new Font("Arial", 16f, FontStyle.Regular, GraphicsUnit.Pixel);

            var graphics = Graphics.FromImage(bitmap);
                        
            // Casting to int drops the fraction, so a measured width of 57.8 gives a 57-pixel-wide
            // image.
            int width = (int)graphics.MeasureString(input, font).Width;
            int height = (int)graphics.MeasureString(input, font).Height;
            graphics.Dispose();

            // The using block disposes the 1x1 bitmap once the full-size bitmap has been built
            // from it, so only the new bitmap stays alive.
            using (Bitmap measureBitmap = bitmap)
                bitmap = new Bitmap(measureBitmap, new Size(width, height));
            graphics = Graphics.FromImage(bitmap);

            
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // The text is drawn in pure red from the top-left corner; the font and graphics are
            // released before the bitmap is encoded.
            using (var brush = new SolidBrush(Color.FromArgb(255, 0, 0)))
                graphics.DrawString(input, font, brush, 0, 0);
            font.Dispose();
            
            graphics.Flush();
            graphics.Dispose();

            byte[] imgByte = ImageToPngBytes(bitmap);
            bitmap.Dispose();

            return imgByte;
        }

        /// <summary>
        /// Encodes the image as PNG into memory and returns the bytes; the caller keeps ownership
        /// of the image and disposes it afterwards.
        /// </summary>
        private static byte[] ImageToPngBytes(Image img)
        {
            using (var stream = new MemoryStream())
            {
                img.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
