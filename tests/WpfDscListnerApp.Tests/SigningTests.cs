/*
 * Drives DscProcessing end to end against the first certificate with a private key in the current
 * user's personal store. It covers PDF signing, refusal paths, XML and plain-text signing, and
 * certificate selection through a dialog. PDFs are built in memory with iTextSharp and signed,
 * then written to temporary files and checked by the external pdfsig and pdfimages tools, whose
 * standard output Run captures. The static Token certificate is the expected signer in every test,
 * and PdfBody puts its subject into each request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DscListnerApp;
using DscListnerApp.ClassFiles;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;
using Utilities = DigitalSignApp.Utilities;

namespace WpfDscListnerApp.Tests
{
    // Jobs 5, 6 and 7 with the token stand-in's certificate (stubs/make-token-cert.sh) in the current user's store.
    public class SigningTests
    {
        /// <summary>
        /// Loaded once, on first use of the class. If no certificate in the store has a private
        /// key, First throws, the type initializer fails, and so does every test.
        /// </summary>
        private static readonly X509Certificate2 Token = TokenCertificate();

        private static X509Certificate2 TokenCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // With several certificates that have private keys, the one chosen depends on the
            // store's enumeration order.
            return store.Certificates.Cast<X509Certificate2>().First(c => c.HasPrivateKey);
        }

        internal static string Run(string tool, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, because waiting first could
                // block forever once the child fills the pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static byte[] TwoPagePdf()
        {
            using (MemoryStream output = new MemoryStream())
            {
                Document document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, output);
                document.Open();
                document.Add(new Paragraph("First page"));
                document.NewPage();
                document.Add(new Paragraph("Second page"));
                // Close writes the PDF trailer and must come before ToArray. ToArray still works
                // after the writer closes the memory stream.
                document.Close();
                return output.ToArray();
            }
        }

        private static DocumentBodyForCertificate PdfBody(byte[] pdf)
        {
            // The signature box runs from (50,50) to (250,110), which makes it 200 by 60 points.
            // dataHash is left unset here, and the success tests show that signing proceeds
            // without it.
            return new DocumentBodyForCertificate
            {
                documentType = "pdf", documentId = "doc-1", documentBinaryData = pdf, signaturePurpose = "Approval", locationOfSigning = "Office",
                signLeftPosition = 50, signBottomPosition = 50, signRightPosition = 250, signTopPosition = 110,
                disableCertificateSelection = true, registeredCertificateSubject = Token.Subject, projectStatus = ProjectStatus.Registered
            };
        }

        // Saves the signed PDF, checks with pdfsig that its signature is valid and of the given sub-filter,
        // and returns the file and the page of its signature field.
        private static string CheckSignedPdf(SignedDocument signed, string subFilter, out int signaturePage)
        {
            Assert.True(signed.isDocumentSigned, signed.message + " " + signed.reason);
            // The returned dataHash must be the SHA-256 of the signed output, not of the input.
            Assert.Equal(Utilities.GenerateSHA256(signed.signedDocumentData), signed.dataHash);
            AcroFields fields = new PdfReader(signed.signedDocumentData).AcroFields;
            // In iTextSharp, GetFieldPositions returns floats in groups of five, and each group
            // starts with the page number, so element 0 is the page of the first signature field.
            signaturePage = (int)fields.GetFieldPositions(fields.GetSignatureNames()[0])[0];
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, signed.signedDocumentData);
            string report = Run("pdfsig", file);
            Assert.Contains("Signature is Valid", report);
            // The sub-filter distinguishes a CAdES signature from a plain PKCS#7 one in pdfsig's
            // report.
            Assert.Contains(subFilter, report);
            return file;
        }

        [Fact]
        public void SignsPdfWithCadesOnLastPage()
        {
            DocumentBodyForCertificate body = PdfBody(TwoPagePdf());
            // Supplies the hash of the unsigned input for the service to compare. A mismatch is
            // refused, as the refusal test shows.
            body.dataHash = Utilities.GenerateSHA256(body.documentBinaryData);
            body.padStandardCompliant = true;
            body.signatureDisplayOn = SignatureDisplayOn.LastPage;
            body.addScannedSign = true;
            body.scannedSignData = Utilities.GenerateImageFromText("Signature");
            SignedDocument signed = new DscProcessing().StartSigningOnDocument(body);
            CheckSignedPdf(signed, "ETSI.CAdES.detached", out int signaturePage);
            // With LastPage on a two-page document, the field must land on page 2.
            Assert.Equal(2, signaturePage);
            Assert.Equal(2, signed.pageCount);
            Assert.Equal("application/pdf", signed.signedDocumentMimeType);
        }

        [Fact]
        public void UnregisteredProjectPdfCarriesMarkOnEachPage()
        {
            DocumentBodyForCertificate body = PdfBody(TwoPagePdf());
            body.projectStatus = ProjectStatus.Unregistered;
            // An unregistered project gets the PKCS#7 sub-filter, and with no display option set,
            // the field lands on page 1.
            string file = CheckSignedPdf(new DscProcessing().StartSigningOnDocument(body), "adbe.pkcs7.detached", out int signaturePage);
            Assert.Equal(1, signaturePage);
            // pdfimages -list prints two header lines and then one row per image, with the page
            // number as the first column. For example, images on pages 1 and 2 leave the distinct
            // first tokens {"1","2"}, which shows the mark reached each page.
            string[] imagePages = Run("pdfimages", "-list " + file).Split('\n').Skip(2)
                .Where(l => l.Trim().Length > 0).Select(l => l.Trim().Split(' ')[0]).Distinct().ToArray();
            Assert.Equal(new[] { "1", "2" }, imagePages);
        }

        [Fact]
        public void RefusesWrongHashUnknownSubjectAndOtherTypes()
        {
            // One DscProcessing instance serves all three requests, and each request starts from a
            // fresh body that differs in one field.
            DscProcessing dscProc = new DscProcessing();
            DocumentBodyForCertificate wrongHash = PdfBody(TwoPagePdf());
            wrongHash.dataHash = Utilities.GenerateSHA256("another document");
            SignedDocument signed = dscProc.StartSigningOnDocument(wrongHash);
            Assert.False(signed.isDocumentSigned);
            Assert.Contains("does not match", signed.message);

            DocumentBodyForCertificate unknownSubject = PdfBody(TwoPagePdf());
            unknownSubject.registeredCertificateSubject = "CN=Somebody Else";
            signed = dscProc.StartSigningOnDocument(unknownSubject);
            Assert.False(signed.isDocumentSigned);
            Assert.Contains("not found", signed.message);

            DocumentBodyForCertificate otherType = PdfBody(TwoPagePdf());
            otherType.documentType = "docx";
            signed = dscProc.StartSigningOnDocument(otherType);
            Assert.False(signed.isDocumentSigned);
            Assert.Contains("not supported", signed.message);
        }

        [Fact]
        public void SignsXmlWithEnvelopedSignature()
        {
            // Non-PDF requests reuse PdfBody with no binary data. The XML is passed as text
            // instead.
            DocumentBodyForCertificate body = PdfBody(null);
            body.documentType = "xml";
            body.documentTextData = "<invoice><amount>120.50</amount></invoice>";
            SignedDocument signed = new DscProcessing().StartSigningOnDocument(body);
            Assert.True(signed.isDocumentSigned, signed.message + " " + signed.reason);
            Assert.Equal("application/xml", signed.signedDocumentMimeType);
            // Whitespace is preserved so that canonicalization sees exactly the bytes that were
            // signed; otherwise the reference digest could differ.
            XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml(Encoding.UTF8.GetString(signed.signedDocumentData));
            SignedXml signedXml = new SignedXml(xml);
            signedXml.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // The true argument checks only the signature value and digests, and skips certificate
            // chain validation.
            Assert.True(signedXml.CheckSignature(Token, true));
        }

        [Fact]
        public void SignsTextVerifiableWithPublicKey()
        {
            DocumentBodyForCertificate body = PdfBody(null);
            body.documentTextData = "user-42 approves order 7";
            // documentType stays "pdf", but VerifyString signs documentTextData.
            SignedDocument signed = new DscProcessing().VerifyString(body);
            Assert.True(signed.isDocumentSigned, signed.message + " " + signed.reason);
            // Unlike the PDF case, dataHash here is the hash of the input text.
            Assert.Equal(Utilities.GenerateSHA256(body.documentTextData), signed.dataHash);
            // signedDocumentData must be a raw RSA PKCS#1 v1.5 SHA-256 signature over the text's
            // UTF-8 bytes.
            Assert.True(Token.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(body.documentTextData), signed.signedDocumentData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void RegisterCertificateThroughDialog()
        {
            CertificateBody certificate = null;
            // CheckCertificate blocks while its dialog is open, so it runs on its own thread while
            // this thread looks for the form.
            Thread request = new Thread(() => certificate = new DscProcessing().CheckCertificate());
            request.Start();
            Form dialog = null;
            // Polls up to 200 times at 50 ms intervals, about 10 seconds in all, for the first
            // visible open form.
            for (int i = 0; i < 200 && dialog == null; i++)
            {
                Thread.Sleep(50);
                dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            }
            Assert.NotNull(dialog);
            // The click is marshalled through Invoke onto the thread that owns the dialog.
            // Pressing the AcceptButton confirms whatever the dialog currently holds, which the
            // assertions below expect to be Token.
            dialog.Invoke((Action)(() => ((Button)dialog.AcceptButton).PerformClick()));
            // The timeout makes the test fail instead of hanging if the dialog never returns.
            Assert.True(request.Join(10000));
            Assert.True(certificate.isCertificateSelected, certificate.message);
            Assert.Equal(Token.Subject, certificate.subject);
            Assert.True(certificate.validForDigitalSign);
            // certificatePEM must hold the bare Base64 of the DER bytes, with only surrounding
            // whitespace tolerated.
            Assert.Equal(Convert.ToBase64String(Token.RawData), certificate.certificatePEM.Trim());
        }
    }
}
