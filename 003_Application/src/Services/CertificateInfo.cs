/*
 * Data holder describing a certificate: subject, issuer, validity window, serial number and usage
 * text.
 */
namespace Application.Services;

public class CertificateInfo
{
    public string SubjectName { get; set; }
    public string IssuerName { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    public string SerialNumber { get; set; }
    public string Usage { get; set; }
}
