/*
 * Declares page-number positions, project registration states and which page a signature goes on,
 * plus a process-wide static PDF version that starts at 0.
 */
namespace DscListnerApp
{
    public enum PageNumberPosition
    {
        HeaderLeft,
        HeaderRight,
        HeaderCenter,
        FooterLeft,
        FooterRight,
        FooterCenter
    }

    public enum ProjectStatus
    {
        Local = 1,
        Unregistered = 2,
        Registered = 3
    }

    public enum SignatureDisplayOn
    {
        FirstPage = 1,
        LastPage = 2
    }

    public class SaveOptions
    {
        public static double pdfVersion;
    }
}
