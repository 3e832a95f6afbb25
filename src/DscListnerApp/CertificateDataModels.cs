/*
 * Declares two classes that have no members yet.
 */
namespace DscListnerApp
{
    public class CertificateDataModels
    {

    }

    public class TokenCertificates
    {
    }
}
