/* PdfHelper.SignPdf with a PKCS#12 file the test makes: the missing file's message, then a visible
   field on the given page and a detached CMS that verifies with the certificate. */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace RALRAREX.Tests
{
    public class PdfSignTests
    {
        /// <summary>
        /// The decoded bytes become the picture shown in the signature field.
        /// </summary>
        const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

        [Fact]
        public void Signs_with_the_pkcs12_key_once_the_file_exists()
        {
            // The key store sits beside the entry assembly, where SignPdf must look for it; the
            // file is deleted first so the missing-file message is checked even after an earlier
            // run.
            string p12 = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "test-sign.p12");
            File.Delete(p12);
            MemoryStream dest;
            var rect = new iTextSharp.text.Rectangle(100, 100, 250, 160);
            Assert.StartsWith("Không thấy file chữ ký số pkcs", PdfHelper.SignPdf(new MemoryStream(Pdf()), rect, out dest));
            // A file that is not a key store must give an error string, not an exception.
            File.WriteAllText(p12, "not a key store");
            Assert.NotEqual("", PdfHelper.SignPdf(new MemoryStream(Pdf()), rect, out dest));

            // The file is overwritten with a real PKCS#12, and its certificate is kept to verify
            // the signature.
            var cert = MakePkcs12(p12);
            var image = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(OnePixelPng));
            Assert.Equal("", PdfHelper.SignPdf(new MemoryStream(Pdf()), rect, out dest, "KySo", 1, image));

            byte[] signed = dest.ToArray();
            // Latin-1 keeps one char per byte, so string offsets from the regex match byte offsets
            // in signed.
            string text = Encoding.GetEncoding(28591).GetString(signed);
            Assert.Matches(@"/T\(KySo\)", text);
            Assert.Matches(@"/Rect\s*\[\s*100 100 250 160\s*\]", text);
            // /ByteRange [a b c d] names the two signed spans, b bytes from a and d bytes from c;
            // the gap between them holds the signature as hex inside angle brackets.
            var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Groups;
            int a = int.Parse(range[1].Value), b = int.Parse(range[2].Value), c = int.Parse(range[3].Value), d = int.Parse(range[4].Value);
            byte[] covered = signed.Skip(a).Take(b).Concat(signed.Skip(c).Take(d)).ToArray();
            // The hex starts after "<" at a+b and ends before ">" at c-1; for a=0, b=1000, c=19002
            // this is Substring(1001, 18000).
            string hex = text.Substring(a + b + 1, c - a - b - 2);
            byte[] der = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            // ReadObject reads one DER object from the start of the bytes.
            var content = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Org.BouncyCastle.Asn1.Asn1InputStream(der).ReadObject());
            // The CMS is detached, so the covered bytes are supplied as the signed content; Single
            // requires exactly one signer.
            var signer = new CmsSignedData(new CmsProcessableByteArray(covered), content).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(cert));
            // Pins the digest algorithm OID the signer reports.
            Assert.Equal("2.16.840.1.101.3.4.2.1", signer.DigestAlgOid);
        }

        /// <summary>
        /// Builds a one-page PDF by hand. The xref needs exact byte offsets, and these hold because
        /// all the text is ASCII, so StringBuilder length equals byte count.
        /// </summary>
        static byte[] Pdf()
        {
            const string content = "BT /F1 12 Tf 72 700 Td (Hop dong) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                // Each offset points at that object's "N 0 obj" line; objects are numbered from 1.
                offsets[i] = sb.Length;
                sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // Entry 0 is the free-list head; each xref entry is 20 bytes, which is why offsets are
            // padded with D10.
            sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            // /Size counts object 0 as well, so five objects give 6; startxref points at the xref
            // keyword.
            sb.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Writes a self-signed RSA certificate, whose issuer and subject are the same name, with
        /// its key under alias "sign"; NotBefore is a day back so the certificate is already valid
        /// when signing starts.
        /// </summary>
        static X509Certificate MakePkcs12(string path)
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = gen.GenerateKeyPair();
            var name = new X509Name("CN=Cong ty TNHH Thu Nghiem, C=VN");
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(7));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("sign", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            using (var fs = File.Create(path))
                store.Save(fs, "test-password".ToCharArray(), new SecureRandom());
            return cert;
        }
    }
}
