/*
 * Produces PDF files in two ways: rendering a Razor template to HTML and printing it with a
 * headless Chromium-based browser, and stamping a visible digital signature with a key from a
 * PKCS#12 file. The key store is loaded once into a static field, with its password and path read
 * from settings at type initialisation. The browser path is also resolved once, and the shorter
 * ExportToPDF overloads fill in that path and A4 options before reaching DoExportToPDF.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using PuppeteerSharp;
using PuppeteerSharp.Media;
using RazorLight;

namespace RALRAREX
{
    public static class PdfHelper
    {
        // chứng thư số
        static Pkcs12Store store = null;
        /// <summary>
        /// Settings are read once at type initialisation, so changing them needs a process restart.
        /// </summary>
        static string pkcsPassword = Common.GetSettingWithDefault("SIGN_PDF_PKCS_PASSWORD", "");
        static string pkcsFile = Common.GetSettingWithDefault("SIGN_PDF_PKCS_FILE", "");

        private static string LoadPkcsStore()
        {
            // mat khau
            // file pfx
            if (string.IsNullOrEmpty(pkcsPassword)
               || string.IsNullOrEmpty(pkcsFile))
            {
                return "Chưa cấu hình đúng chữ ký số pkcs";
            }

            // The PFX path is resolved against the entry assembly's directory, not the current
            // working directory.
            var pfxFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), pkcsFile);
            if (!File.Exists(pfxFile))
            {
                return "Không thấy file chữ ký số pkcs : " + pkcsFile;
            }

            store = new Pkcs12StoreBuilder().Build();
            try
            {
                using (Stream fs = new FileStream(pfxFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    store.Load(fs, pkcsPassword.ToCharArray());
                }
            }
            catch (Exception ex)
            {
                store = null;
                return ex.Message + ". Stacktrace: " + ex.StackTrace;
            }
            return "";
        }

        /// <summary>
        /// Signs the first page by default, inside rec given in PDF user-space units. An empty
        /// fieldName gets a random GUID name, and an image switches the appearance to graphic-only.
        /// </summary>
        public static string SignPdf(Stream src, Rectangle rec, out MemoryStream dest, string fieldName = "", int pageNum = 1, Image image = null)
        {
            dest = new MemoryStream();
            try
            {
                var msg = "";
                if (store == null)
                {
                    msg = LoadPkcsStore();
                }
                if (msg.Length > 0)
                {
                    return msg;
                }

                var reader = new PdfReader(src);
                // Append mode keeps earlier revisions and signatures intact; '\0' keeps the source
                // PDF version, and a null temp file keeps the work in memory.
                var stamper = PdfStamper.CreateSignature(reader, dest, '\0', null, true);
                // Leaving dest open lets the caller read it after the stamper closes; its position
                // is then at the end, so the caller must rewind it before reading.
                stamper.Writer.CloseStream = false;
                var signatureAppearance = stamper.SignatureAppearance;

                if (image != null)
                {
                    signatureAppearance.SignatureRenderingMode =
                    PdfSignatureAppearance.RenderingMode.GRAPHIC;
                    signatureAppearance.SignatureGraphic = image;
                }

                // Acro6Layers with an empty Layer4Text suppresses the status text layer in the
                // signature appearance.
                signatureAppearance.Acro6Layers = true;
                signatureAppearance.Layer4Text = "";

                if (Common.IsEmpty(fieldName))
                {
                    fieldName = Guid.NewGuid().ToString();
                }

                signatureAppearance.SetVisibleSignature(rec, pageNum, fieldName);


                // Uses the first alias that holds a private key and signs with SHA-256 as a
                // detached CMS signature. The signature carries only that one certificate, with no
                // CRL, OCSP or timestamp, and a size estimate of 0 lets iText choose one.
                var entryAlias = store.Aliases.Cast<string>().FirstOrDefault(alias => store.IsKeyEntry(alias));

                if (entryAlias != null)
                {
                    var pk = store.GetKey(entryAlias).Key;
                    var certificate = store.GetCertificate(entryAlias).Certificate;
                    var pks = new PrivateKeySignature(pk, "SHA-256");
                    MakeSignature.SignDetached(signatureAppearance, pks, new X509Certificate[] { certificate }, null, null,
                        null,
                        0,
                        CryptoStandard.CMS);
                }
                else
                {
                    // Without a key entry, the stamper is still closed below and the method
                    // returns this message.
                    msg = "Private key not found in the PFX certificate.";
                    Console.WriteLine(msg);
                }

                stamper.Close();
                reader.Close();
                if (msg.Length > 0)
                {
                    return msg;
                }
            }
            catch (Exception ex)
            {
                return ex.Message + ". Stacktrace: " + ex.StackTrace;
            }

            return "";
        }

        /// <summary>
        /// Resolved once at type initialisation and used by the three-argument ExportToPDF
        /// overload.
        /// </summary>
        private static string chromePath = GetChromePath();

        private static string GetChromePath()
        {
            var chromePath = "";
            // Only Unix and Win32NT are handled; other platforms leave the path empty.
            switch (Environment.OSVersion.Platform.ToString())
            {
                case "Unix":
                    chromePath = Common.GetSettingWithDefault("CHROME_UNIX_PATH", "");
                    break;

                case "Win32NT":
                    chromePath = GetChromePathWindows();
                    break;
            }

            return chromePath;
        }

        private static string GetChromePathWindows()
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
            {
                if (registryKey != null)
                {
                    // Reads the key's default value, which holds the executable path under App
                    // Paths.
                    object path = registryKey.GetValue("");
                    if (path != null)
                    {
                        return path.ToString();
                    }
                }
            }

            return "";
        }

        public static string ExportToPDF(string templatePath, Object model, out byte[] fileBytes)
        {
            return ExportToPDF(templatePath, chromePath, model, out fileBytes);
        }

        public static string ExportToPDF(string templatePath, string browserPath, Object model, out byte[] fileBytes)
        {
            // Defaults: A4 paper, with background colours and images printed.
            return ExportToPDF(templatePath, browserPath, model, out fileBytes, new PdfOptions()
            {
                Format = PaperFormat.A4,
                PrintBackground = true
            });
        }

        public static string ExportToPDF(string templatePath, string browserPath, Object model, out byte[] fileBytes, PdfOptions pdfOptions)
        {
            return DoExportToPDF(templatePath, browserPath, model, out fileBytes, pdfOptions);
        }

        private static string DoExportToPDF(string templatePath, string browserPath, Object model, out byte[] fileBytes, PdfOptions pdfOptions)
        {
            fileBytes = null;
            try
            {
                //Create a PDF.
                // Xuat file mau template razor

                var engine = new RazorLightEngineBuilder()
                    .UseFileSystemProject(AppDomain.CurrentDomain.BaseDirectory)
                    .UseMemoryCachingProvider()
                    .Build();

                // Template paths resolve relative to the application base directory. Compiled
                // templates are cached in memory only by this engine instance, which is rebuilt on
                // every call.
                string body = engine.CompileRenderAsync(
                    // path to file with template   (CREATE FILE FIRST)
                    templatePath,
                    //Model - could be Expando or any class
                    model).GetAwaiter().GetResult();

                // The sandbox flags let the browser start where its sandbox cannot run, such as
                // under a root user in a container; ExecutablePath is the resolved browser path.
                var options = new LaunchOptions
                {
                    Headless = true,
                    Args = new string[] { "--no-sandbox", "--disable-setuid-sandbox" },
                    ExecutablePath = browserPath
                };

                using var myBrowser = Puppeteer.LaunchAsync(options).GetAwaiter().GetResult();
                var page = myBrowser.NewPageAsync().GetAwaiter().GetResult();

                // Waiting for the Load event lets images and styles referenced by the HTML finish
                // loading before the page is printed.
                page.SetContentAsync(body, new NavigationOptions
                {
                    WaitUntil = new WaitUntilNavigation[] { WaitUntilNavigation.Load }
                }).GetAwaiter().GetResult();

                fileBytes = page.PdfDataAsync(pdfOptions).GetAwaiter().GetResult();
                return "";
            }
            catch (Exception e)
            {
                return e.Message + "StackTrace" + e.StackTrace;
            }
        }
    }
}
