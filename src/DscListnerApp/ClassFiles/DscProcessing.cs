/*
 * Reads certificate details, signs PDF, XML and plain text with a certificate from the current
 * user's store, and turns HTML into a PDF through wkhtmltopdf. Each signing entry point checks its
 * input first and then calls GetCertificate. GetCertificate may open the ChooseCertificate dialog
 * and can reject a choice that is not the registered certificate, all before any key is used.
 * Results and failures travel in the returned CertificateBody, SignedDocument or
 * PdfConvertedDocument through message and reason; of the public methods, only CheckCertificate
 * and UnregisteredDocumentMessageOnCancellationByUser have no catch. For unregistered projects,
 * AddUnregisteredMark stamps a text image on every page, both of a PDF being signed and of a
 * converted one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using pc.WkHtmlPort;
using Utilities = DigitalSignApp.Utilities;

namespace DscListnerApp.ClassFiles
{
    class DscProcessing
    {
        /// <summary>
        /// Day comes before month, and hh is a 12-hour clock read with the AM/PM designator; as no
        /// culture is passed, the slashes and that designator come from the current culture.
        /// </summary>
        const string DateTimeFormat = "dd/MM/yyyy hh:mm:ss tt";
        const string UnregisteredMarkText = "This document is signed with EDS application in an unregistered project";

        //##############Certificate Calls Start#####################
        public CertificateBody CheckCertificate()
        {
            // No registered subject is passed, so the picker is always shown and any certificate
            // the user chooses is reported.
            CertificateBody certificateBody = new CertificateBody();
            X509Certificate2 certificate = GetCertificate(false, null, out string message);
            certificateBody.message = message;
            if (certificate == null)
                return certificateBody;
            certificateBody.isCertificateSelected = true;
            certificateBody.hasPrivateKey = certificate.HasPrivateKey;
            certificateBody.subject = certificate.Subject;
            certificateBody.issuedBy = certificate.Issuer;
            certificateBody.publicKey = certificate.GetPublicKey();
            certificateBody.publicKeyString = certificate.GetPublicKeyString();
            certificateBody.validFrom = certificate.NotBefore;
            certificateBody.validTo = certificate.NotAfter;
            certificateBody.serialNumber = certificate.SerialNumber;
            certificateBody.algorithm = certificate.SignatureAlgorithm.FriendlyName;
            certificateBody.isArchived = certificate.Archived;
            // Verify builds and checks the certificate chain, so an untrusted issuer gives false
            // even for a certificate within its dates.
            certificateBody.isVerified = certificate.Verify();
            // A certificate without a key usage extension yields null here and is then reported as
            // not valid for signing.
            X509KeyUsageExtension keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            // Needs the digital signature or non-repudiation bit and the local time inside the
            // validity period; for example, a key usage of key encipherment alone masks to 0 and
            // gives false.
            certificateBody.validForDigitalSign = keyUsage != null
                && (keyUsage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0
                && DateTime.Now >= certificate.NotBefore && DateTime.Now <= certificate.NotAfter;
            certificateBody.certificatePEM = Utilities.ExportToPEM(certificate);
            return certificateBody;
        }

        /// <summary>
        /// A certificate with a private key from the current user's personal store, where a USB token's
        /// certificates appear: chosen by the user, or by subject when the selection is disabled.
        /// </summary>
        private X509Certificate2 GetCertificate(bool disableCertificateSelection, string registeredCertificateSubject, out string message)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Certificates without a private key cannot sign, so they are dropped; the list is
            // built before Close, so it stays usable afterwards.
            List<X509Certificate2> certificates = store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
            store.Close();
            X509Certificate2 certificate = null;
            // The success text stays only if no branch below replaces it, and every replacing
            // branch also leaves certificate null.
            message = "Certificate selected successfully.";
            if (certificates.Count == 0)
                message = "No certificate found. Please attach the DSC token and try again.";
            else if (disableCertificateSelection)
            {
                // Exact, case-sensitive subject comparison; when several certificates share the
                // subject, the first in store order wins, and a null registered subject matches
                // nothing.
                certificate = certificates.FirstOrDefault(c => c.Subject == registeredCertificateSubject);
                if (certificate == null)
                    message = "The registered certificate was not found. Please attach the registered DSC token.";
            }
            else
            {
                // A non-matching choice is rejected rather than offered again; with no registered
                // subject given, any choice is accepted.
                certificate = ChooseCertificate(certificates);
                if (certificate == null)
                    message = "No certificate selected. Certificate selection was cancelled by the user.";
                else if (!string.IsNullOrEmpty(registeredCertificateSubject) && certificate.Subject != registeredCertificateSubject)
                {
                    certificate = null;
                    message = "The selected certificate is not the registered certificate.";
                }
            }
            return certificate;
        }

        /// <summary>
        /// Shows a modal picker whose rows follow the order of certificates, so the selected row
        /// index maps straight back to the list entry; at least one certificate is needed because
        /// the first row is preselected.
        /// </summary>
        private X509Certificate2 ChooseCertificate(List<X509Certificate2> certificates)
        {
            using (Form form = new Form { Text = "Select Certificate", Width = 600, Height = 300, TopMost = true, StartPosition = FormStartPosition.CenterScreen })
            {
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add("Subject", 250);
                list.Columns.Add("Issued By", 200);
                list.Columns.Add("Expiry", 100);
                foreach (X509Certificate2 certificate in certificates)
                    list.Items.Add(new ListViewItem(new[] { certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToShortDateString() }));
                list.Items[0].Selected = true;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
                // Right-to-left flow puts the first control added rightmost, so Cancel sits on the
                // right and OK to its left.
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                form.Controls.Add(list);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Closing the window also gives Cancel and returns null, as does pressing OK after
                // the row was deselected.
                if (form.ShowDialog() != DialogResult.OK || list.SelectedIndices.Count == 0)
                    return null;
                return certificates[list.SelectedIndices[0]];
            }
        }
        //##############Certificate Calls End#####################

        //##############Signing Calls Start#####################
        public SignedDocument StartSigningOnDocument(DocumentBodyForCertificate docBody)
        {
            // documentId is copied first, so even a rejected or failed request can be matched to
            // its document.
            SignedDocument signedDocument = new SignedDocument();
            signedDocument.documentId = docBody.documentId;
            try
            {
                // The comparison is case-sensitive: "pdf" or "xml" is rejected as unsupported.
                if (docBody.documentType != "PDF" && docBody.documentType != "XML")
                {
                    signedDocument.message = "Document type " + docBody.documentType + " is not supported. Document not signed.";
                    return signedDocument;
                }
                // Applies only to PDFs and only when the caller sent a hash; the strings must
                // match exactly, so the caller's hash must use the same text form as
                // Utilities.GenerateSHA256.
                if (docBody.documentType == "PDF" && !string.IsNullOrEmpty(docBody.dataHash) && docBody.dataHash != Utilities.GenerateSHA256(docBody.documentBinaryData))
                {
                    signedDocument.message = "The document does not match its hash. Document not signed.";
                    return signedDocument;
                }
                // The certificate is fetched after the input checks, so a rejected document never
                // opens the picker.
                X509Certificate2 certificate = GetCertificate(docBody.disableCertificateSelection, docBody.registeredCertificateSubject, out string message);
                if (certificate == null)
                {
                    signedDocument.message = message;
                    return signedDocument;
                }
                if (docBody.documentType == "PDF")
                {
                    signedDocument.signedDocumentData = SignPdf(docBody, certificate, out int pageCount);
                    signedDocument.pageCount = pageCount;
                    signedDocument.signedDocumentFileExt = ".pdf";
                }
                else
                {
                    // XML is signed from documentTextData, while PDFs use documentBinaryData.
                    signedDocument.signedDocumentData = SignXml(docBody.documentTextData, certificate);
                    signedDocument.signedDocumentFileExt = ".xml";
                }
                signedDocument.signedDocumentMimeType = Utilities.GetMimeType(signedDocument.signedDocumentFileExt);
                // This hash is over the signed output, not the input, so the caller can check what
                // it receives.
                signedDocument.dataHash = Utilities.GenerateSHA256(signedDocument.signedDocumentData);
                signedDocument.isDocumentSigned = true;
                signedDocument.signingDatetime = DateTime.Now.ToString(DateTimeFormat);
                signedDocument.message = "Document signed successfully.";
            }
            catch (Exception ex)
            {
                // Any failure leaves isDocumentSigned false, keeps message generic and puts the
                // exception text in reason.
                Utilities.WriteErrorLog("StartSigningOnDocument", ex.Message);
                signedDocument.message = "Unable to sign the document.";
                signedDocument.reason = ex.Message;
            }
            return signedDocument;
        }

        /// <summary>
        /// Builds one incremental update holding the optional unregistered mark and a visible
        /// signature, and returns the whole file; pageCount is read before any change.
        /// </summary>
        private byte[] SignPdf(DocumentBodyForCertificate docBody, X509Certificate2 certificate, out int pageCount)
        {
            PdfReader reader = new PdfReader(docBody.documentBinaryData);
            pageCount = reader.NumberOfPages;
            // The stamper is not closed here: SignDetached closes the signature appearance, which
            // finishes writing output, so ToArray has to come after it.
            using (MemoryStream output = new MemoryStream())
            {
                // Append mode keeps earlier signatures valid.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
                // The mark is stamped in the same revision that the signature covers, so it is
                // part of the signed content.
                if (docBody.projectStatus == ProjectStatus.Unregistered)
                    AddUnregisteredMark(stamper, reader);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                appearance.Reason = docBody.signaturePurpose;
                appearance.Location = docBody.locationOfSigning;
                appearance.Acro6Layers = true;
                // Any value other than LastPage puts the signature on page 1; for a 5-page
                // document with LastPage, it goes on page 5.
                int page = docBody.signatureDisplayOn == SignatureDisplayOn.LastPage ? pageCount : 1;
                // Left, bottom, right and top are in PDF points from the page's lower-left corner;
                // a null field name lets iText name the new signature field.
                appearance.SetVisibleSignature(new Rectangle(docBody.signLeftPosition, docBody.signBottomPosition, docBody.signRightPosition, docBody.signTopPosition), page, null);
                if (docBody.addScannedSign)
                {
                    // The scanned bytes must be an image format iText can read, or the signing
                    // fails into the caller's catch.
                    appearance.SignatureGraphic = Image.GetInstance(docBody.scannedSignData);
                    appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                }
                // A final signature certifies the document with no changes allowed, so any later
                // change, another signature included, breaks that certification.
                appearance.CertificationLevel = docBody.isFinalSignature ? PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED : PdfSignatureAppearance.NOT_CERTIFIED;
                // Without a configured timestamp URL, no timestamp token is embedded and the
                // signing time is only the signer's clock.
                ITsaClient tsaClient = string.IsNullOrEmpty(ApplicationDefaults.timestampUrl) ? null : new TsaClientBouncyCastle(ApplicationDefaults.timestampUrl);
                // The chain holds only the signer's certificate, and no CRL or OCSP data is added;
                // an estimated size of 0 lets iText size the reserved space itself, and
                // padStandardCompliant picks CAdES over plain CMS.
                MakeSignature.SignDetached(appearance, new X509Certificate2Signature(certificate, "SHA-256"),
                    new[] { DotNetUtilities.FromX509Certificate(certificate) }, null, null, tsaClient, 0,
                    docBody.padStandardCompliant ? CryptoStandard.Cades : CryptoStandard.Cms);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Produces an enveloped XML signature over the whole document, using RSA-SHA256 and
        /// carrying the signer's certificate in KeyInfo.
        /// </summary>
        private byte[] SignXml(string xmlText, X509Certificate2 certificate)
        {
            // Whitespace is part of the digest, so reformatting the XML after signing breaks
            // verification.
            XmlDocument xmlDocument = new XmlDocument { PreserveWhitespace = true };
            xmlDocument.LoadXml(xmlText);
            // GetRSAPrivateKey gives null for a non-RSA key, which makes ComputeSignature fail and
            // the caller report the error.
            SignedXml signedXml = new SignedXml(xmlDocument) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // An empty URI refers to the whole document, and the enveloped transform leaves the
            // Signature element out of the digest, so appending it afterwards keeps the digest
            // valid.
            Reference reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(signedXml.GetXml(), true));
            // The output is UTF-8 bytes, whatever encoding an XML declaration in the input names.
            return Encoding.UTF8.GetBytes(xmlDocument.OuterXml);
        }

        /// <summary>
        /// Places the picture of a line saying that the project is not registered at the bottom of each page.
        /// </summary>
        private void AddUnregisteredMark(PdfStamper stamper, PdfReader reader)
        {
            Image mark = Image.GetInstance(Utilities.GenerateImageFromText(UnregisteredMarkText));
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                // The size with rotation is the page as displayed, so a rotated page centres the
                // mark across its visible width.
                Rectangle pageSize = reader.GetPageSizeWithRotation(page);
                // Centred horizontally, 2 points above the bottom edge; for a page 595 wide and a
                // mark 300 wide, the left edge is (595 − 300) / 2 = 147.5.
                mark.SetAbsolutePosition(pageSize.Left + (pageSize.Width - mark.Width) / 2, pageSize.Bottom + 2);
                // Over content is drawn above the existing page content, so the mark stays on top
                // of it.
                stamper.GetOverContent(page).AddImage(mark);
            }
        }

        /// <summary>
        /// Only the message is set: documentId stays unset and isDocumentSigned stays false.
        /// </summary>
        public SignedDocument UnregisteredDocumentMessageOnCancellationByUser()
        {
            SignedDocument signedDocument = new SignedDocument();
            signedDocument.message = "Signing was cancelled by the user, as the project is not registered. Document not signed.";
            return signedDocument;
        }

        /// <summary>
        /// Signs the UTF-8 bytes of documentTextData with the certificate's RSA key, SHA-256 and
        /// PKCS#1 v1.5 padding, and returns the raw signature in signedDocumentData.
        /// </summary>
        public SignedDocument VerifyString(DocumentBodyForCertificate docBody)
        {
            SignedDocument signedDocument = new SignedDocument();
            signedDocument.documentId = docBody.documentId;
            // Empty text is rejected before the certificate lookup, so no picker opens.
            if (string.IsNullOrEmpty(docBody.documentTextData))
            {
                signedDocument.message = "No text to sign.";
                return signedDocument;
            }
            try
            {
                X509Certificate2 certificate = GetCertificate(docBody.disableCertificateSelection, docBody.registeredCertificateSubject, out string message);
                if (certificate == null)
                {
                    signedDocument.message = message;
                    return signedDocument;
                }
                signedDocument.signedDocumentData = certificate.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(docBody.documentTextData), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Unlike the document path, this hash is of the input text, not of the signature.
                signedDocument.dataHash = Utilities.GenerateSHA256(docBody.documentTextData);
                signedDocument.isDocumentSigned = true;
                signedDocument.signingDatetime = DateTime.Now.ToString(DateTimeFormat);
                signedDocument.message = "Text signed successfully.";
            }
            catch (Exception ex)
            {
                Utilities.WriteErrorLog("VerifyString", ex.Message);
                signedDocument.message = "Unable to sign the text.";
                signedDocument.reason = ex.Message;
            }
            return signedDocument;
        }
        //##############Signing Calls End#####################

        //##############Conversion Calls Start#####################
        public PdfConvertedDocument HtmlToPdfConversion(HtmlToPdfBody docBody)
        {
            PdfConvertedDocument convertedDocument = new PdfConvertedDocument();
            convertedDocument.documentId = docBody.documentId;
            if (string.IsNullOrEmpty(docBody.documentTextData))
            {
                convertedDocument.message = "No HTML to convert.";
                return convertedDocument;
            }
            try
            {
                // HtmlToPdfConverter throws when wkhtmltopdf exits with an error or writes
                // nothing, and that lands in the catch below.
                byte[] pdf = HtmlToPdfConverter.Convert(docBody.documentTextData, docBody.pageSize, docBody.pageOrientation, docBody.documentDPI,
                    docBody.documentMarginTop, docBody.documentMarginBottom, docBody.documentMarginLeft, docBody.documentMarginRight, docBody.documentTitle);
                PdfReader reader = new PdfReader(pdf);
                // The PDF is rewritten only when page numbers or the mark are needed; otherwise
                // wkhtmltopdf's bytes are returned unchanged.
                if (docBody.addPageNumber || docBody.projectStatus == ProjectStatus.Unregistered)
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        PdfStamper stamper = new PdfStamper(reader, output);
                        if (docBody.addPageNumber)
                            AddPageNumbers(stamper, reader, docBody.pageNumberPosition);
                        if (docBody.projectStatus == ProjectStatus.Unregistered)
                            AddUnregisteredMark(stamper, reader);
                        // Closing the stamper writes the finished PDF into output, so it must come
                        // before ToArray.
                        stamper.Close();
                        pdf = output.ToArray();
                    }
                }
                convertedDocument.documentData = pdf;
                // Stamping adds no pages, so the count read from wkhtmltopdf's PDF is also that of
                // the returned one.
                convertedDocument.pageCount = reader.NumberOfPages;
                convertedDocument.documentFileExt = ".pdf";
                convertedDocument.documentMimeType = Utilities.GetMimeType(convertedDocument.documentFileExt);
                convertedDocument.isDocumentConverted = true;
                convertedDocument.message = "Document converted successfully.";
            }
            catch (Exception ex)
            {
                Utilities.WriteErrorLog("HtmlToPdfConversion", ex.Message);
                convertedDocument.message = "Unable to convert the document.";
                convertedDocument.reason = ex.Message;
            }
            return convertedDocument;
        }

        /// <summary>
        /// Writes "Page N of M" on each page, as wkhtmltopdf without its patched Qt has no header or footer.
        /// </summary>
        private void AddPageNumbers(PdfStamper stamper, PdfReader reader, PageNumberPosition position)
        {
            // The enum name decides placement: a name ending in Left or Right sets that alignment
            // and any other is centred; a name starting with Header goes to the top and any other
            // to the bottom.
            string name = position.ToString();
            int alignment = name.EndsWith("Left") ? Element.ALIGN_LEFT : name.EndsWith("Right") ? Element.ALIGN_RIGHT : Element.ALIGN_CENTER;
            BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, false);
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                Rectangle pageSize = reader.GetPageSizeWithRotation(page);
                // Text sits 36 points in from the side edge; for FooterRight on an A4 landscape
                // page 842 wide, x is 842 − 36 = 806, and the text ends there.
                float x = alignment == Element.ALIGN_LEFT ? pageSize.Left + 36 : alignment == Element.ALIGN_RIGHT ? pageSize.Right - 36 : (pageSize.Left + pageSize.Right) / 2;
                // Header text sits 20 points below the top and footer text 25 points above the
                // bottom, so a footer on a page starting at 0 gets y = 25.
                float y = name.StartsWith("Header") ? pageSize.Top - 20 : pageSize.Bottom + 25;
                PdfContentByte content = stamper.GetOverContent(page);
                content.BeginText();
                content.SetFontAndSize(font, 9);
                content.ShowTextAligned(alignment, "Page " + page + " of " + reader.NumberOfPages, x, y, 0);
                content.EndText();
            }
        }
        //##############Conversion Calls End#####################
    }
}
