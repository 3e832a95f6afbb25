/*
 * Holds plain data classes for signing and HTML-to-PDF requests, their results, certificate
 * details, service status and application settings. Most members are auto-properties with no
 * logic. Only a few setters transform their input: documentType is stored upper-cased, and reason
 * has library names removed. Because keepGoing on Listener is static, creating any Listener resets
 * it for every user of that class.
 */
using System;

namespace DscListnerApp
{
    /// <summary>
    /// The constructor sets Status to false, so a new message reports failure until a caller sets
    /// it. dateTime is kept as a string, not a DateTime.
    /// </summary>
    public class StatusMessage
    {
        public StatusMessage()
        {
            Status = false;
        }
        public string Message { get; set; }
        public string dateTime { get; set; }
        public bool Status { get; set; }
    }

    public class DocumentBodyForCertificate
    {
        /// <summary>
        /// The three flags are set to false explicitly; this matches the default a bool already
        /// has.
        /// </summary>
        public DocumentBodyForCertificate()
        {
            padStandardCompliant = false;
            isFinalSignature = false;
            disableCertificateSelection = false;
        }

        private string _documentType;

        public string documentType
        {
            get
            {
                return _documentType;
            }
            set
            {
                // The type is stored upper-cased, so "pdf" and "Pdf" both read back as "PDF".
                // Assigning null throws a NullReferenceException in this setter.
                _documentType = value.ToUpper();
            }
        }
        public string registeredCertificateSubject { get; set; }
        public string documentId { get; set; }
        public string documentTextData { get; set; }
        public byte[] documentBinaryData { get; set; }
        public string signaturePurpose { get; set; }
        public string locationOfSigning { get; set; }
        public string dataHash { get; set; }
        public bool addScannedSign { get; set; }
        public byte[] scannedSignData { get; set; }
        /// <summary>
        /// The four edge values for the scanned signature are plain ints; no range check is made
        /// here.
        /// </summary>
        public int signLeftPosition { get; set; }
        public int signTopPosition { get; set; }
        public int signRightPosition { get; set; }
        public int signBottomPosition { get; set; }
        public string publicKey { get; set; }        
        public string certificatePEM { get; set; }
        public bool padStandardCompliant { get; set; }
        public SignatureDisplayOn signatureDisplayOn { get; set; }
        public ProjectStatus projectStatus { get; set; }
        public bool isFinalSignature { get; set; }
        public bool disableCertificateSelection { get; set; }
    }

    /// <summary>
    /// Page size and orientation use the types from pc.WkHtmlPort, and the margins are floats.
    /// </summary>
    public class HtmlToPdfBody
    {
        public bool addPageNumber { get; set; }
        public PageNumberPosition pageNumberPosition { get; set; }        
        public pc.WkHtmlPort.PaperSize pageSize { get; set; }
        public pc.WkHtmlPort.Orientation pageOrientation { get; set; }
        public int documentDPI { get; set; }

        public string documentId { get; set; }
        public string documentTextData { get; set; }
        public string documentTitle { get; set; }
        public float documentMarginTop { get; set; }
        public float documentMarginBottom { get; set; }
        public float documentMarginLeft { get; set; }
        public float documentMarginRight { get; set; }
        public ProjectStatus projectStatus { get; set; }
    }

    public class SignedDocument
    {
        public SignedDocument()
        {
            isDocumentSigned = false;
        }


        private string _reason;

        public string documentId { get; set; }

        public byte[] signedDocumentData { get; set; }

        public string signedDocumentMimeType { get; set; }

        public string signedDocumentFileExt { get; set; }
        public bool isDocumentSigned { get; set; }
        public string signingDatetime { get; set; }
        public string dataHash { get; set; }
        public string message { get; set; }
        public int pageCount { get; set; }
        public string reason
        {
            get
            {
                return _reason;
            }
            set
            {
                // Removes every case-sensitive occurrence of both library names, so
                // "iTextSharp.text error" is stored as ".text error". Assigning null throws.
                _reason = value.Replace("WkHtmlPort", "").Replace("iTextSharp", "");
            }
        }
    }
    public class PdfConvertedDocument
    {
        public PdfConvertedDocument()
        {
            isDocumentConverted = false;
        }

        private string _reason;

        public string documentId { get; set; }

        public byte[] documentData { get; set; }

        public string documentMimeType { get; set; }

        public string documentFileExt { get; set; }
        public bool isDocumentConverted { get; set; }
        public string message { get; set; }
        public int pageCount { get; set; }
        public string reason
        {
            get
            {
                return _reason;
            }
            set
            {
                // Cleans the reason in the same way as SignedDocument.reason.
                _reason = value.Replace("WkHtmlPort", "").Replace("iTextSharp", "");
            }
        }
    }

    /// <summary>
    /// The public key is stored twice, as raw bytes and as a string, and the certificate as PEM
    /// text.
    /// </summary>
    public class CertificateBody
    {
        public bool hasPrivateKey { get; set; }
        public string subject { get; set; }
        public string issuedBy { get; set; }

        public byte[] publicKey { get; set; }
        public string publicKeyString { get; set; }

        public DateTime validFrom { get; set; }
        public DateTime validTo { get; set; }
        public string serialNumber { get; set; }
        public string algorithm { get; set; }
        public bool isArchived { get; set; }
        public bool isVerified { get; set; }

        public string message { get; set; }
        public bool isCertificateSelected { get; set; }
        public bool validForDigitalSign { get; set; }
        public string certificatePEM { get; set; }
    }

    public partial class Listener
    {
        public Listener()
        {
            isStarted = false;
            // keepGoing is static, so constructing any Listener sets it back to true for every
            // instance, not only the new one.
            keepGoing = true;
        }
        public static bool keepGoing { get; set; }
    }

    public class ServiceStatus
    {
        public bool isServiceRunning { get; set; }
        public string version { get; set; }
    }
        

        /// <summary>
        /// These are static fields that any code can overwrite at run time. timestampUrl starts as
        /// an empty string.
        /// </summary>
        public class ApplicationDefaults
        {
            public static string uploadLogUrl = "https://dsclogger.example/api/common/submitlog";
            public static string verifyProjectUrl = "https://dsclogger.example/api/common/isregisteredfordsc";
            public static string timestampUrl = "";
        }

    public class ApplicationContent
    {
        /// <summary>
        /// Sets registration, signing and page count to their default values, which matches what
        /// the fields would already hold.
        /// </summary>
        public ApplicationContent()
        {
            isRegistered = false;
            isSigned = false;
            pageCount = 0;
        }
        public string projectUrl { get; set; }
        public ProjectStatus projectStatus { get; set; }
        public bool isRegistered { get; set; }
        public string documentType { get; set; }
        public string clientIp { get; set; }
        public string signingTimeStamp { get; set; }
        public bool isSigned { get; set; }
        public string applicationVersion { get; set; }
        public int pageCount { get; set; }
    }

}
