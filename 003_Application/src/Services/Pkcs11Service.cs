/*
 * Enumerates PKCS#11 slots across the connected USB signing tokens and records the vendor string
 * for each slot. It later reopens the chosen slot with the matching native driver, logs in, checks
 * the signing certificate and hands the key and certificate chain to IPdfSigner. GetSlots must run
 * before Login, GetSession or GetSupportedSignMechanisms, because those look up the slot's vendor
 * in the static _lstSlotVendor list, and only a successful slot listing fills it. An unknown slot
 * id falls back to the default driver path. Login returns a SignSession holding an open, logged-in
 * session, the private key handle and the certificate chain, and SignFile delegates signing to
 * IPdfSigner. PKCS#11 return values from login and signing become InvalidTokenException messages
 * meant for display.
 */
using Application.Common.Constants;
using Application.Common.Utilities;
using Core.Exceptions;
using Core.Interfaces;
using Core.Models;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Application.Common.Interfaces;

namespace Application.Services
{
    public class Pkcs11Service : IPkcs11Service
    {
        private readonly string _bit4IdPath;
        private readonly string _safeNetPath;
        /// <summary>
        /// This list is static, so every instance shares it. Each successful GetSlotsUniversal
        /// replaces it with one entry per listed slot, and Login, GetSession and
        /// GetSupportedSignMechanisms read it to recover the vendor string for a slot id. Before
        /// the first listing it is empty, so those lookups yield null and the default driver path
        /// is used.
        /// </summary>
        private static List<SlotVendor> _lstSlotVendor = new();
        /// <summary>
        /// Pairs a slot id with the vendor display string chosen while that slot was listed. The
        /// vendor string later decides which native PKCS#11 library is loaded for that slot.
        /// </summary>
        public class SlotVendor
        {
            public ulong SlotId { get; set; }
            public string Vendor { get; set; }
        }
        private readonly Pkcs11InteropFactories _factories;
        private readonly ITokenDriverManager _tokenDriverManager;
        private readonly bool _useMultiVendorSupport;
        private readonly UsbTokenDetector _usbTokenDetector;
        private readonly ILogger<Pkcs11Service> _logger;
        private readonly IPdfSigner _pdfSigner;
        /// <summary>
        /// Set only after ValidateCertificate passes every check, and from then on this instance
        /// skips validation on later logins. A failed check leaves it false, so the next login
        /// validates again.
        /// </summary>
        private bool _isChecked;

        /// <summary>
        /// Resolves the two native driver paths once. The default path comes from
        /// Pkcs11Helper.ExtractBit4idDll, and the second is expected in the Resources folder under
        /// the application base directory. Multi-vendor support is switched on here and nothing
        /// shown changes it, so GetSlots always takes the universal path.
        /// </summary>
        public Pkcs11Service(ILogger<Pkcs11Service> logger, IPdfSigner pdfSigner)
        {
            _logger = logger;
            _pdfSigner = pdfSigner;
            _bit4IdPath = Pkcs11Helper.ExtractBit4idDll();
            _safeNetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "eTPKCS11_safenet.dll");
            _factories = new Pkcs11InteropFactories();
            _tokenDriverManager = new TokenDriverManager();
            // The detector receives the injected logger only when that object also implements
            // ILogger<UsbTokenDetector>. Otherwise it gets a logger from a newly created
            // LoggerFactory.
            _usbTokenDetector = new UsbTokenDetector(logger as ILogger<UsbTokenDetector> ?? new LoggerFactory().CreateLogger<UsbTokenDetector>());
            _isChecked = false;
            _useMultiVendorSupport = true;
        }
        /// <summary>
        /// Dispatches on _useMultiVendorSupport. Both paths return one SlotsInfo per readable slot
        /// with a token present, and both throw when no slot could be read.
        /// </summary>
        public IEnumerable<SlotsInfo> GetSlots()
        {
            if (_useMultiVendorSupport)
            {
                return GetSlotsUniversal();
            }
            else
            {
                return GetSlotsOriginal();
            }
        }
        
        /// <summary>
        /// Lists slots through the default driver only and records no vendors, so _lstSlotVendor
        /// keeps whatever an earlier universal listing stored. Each slot is read inside its own
        /// try, so one unreadable slot is dropped without stopping the rest.
        /// </summary>
        private IEnumerable<SlotsInfo> GetSlotsOriginal()
        {
            var result = new List<SlotsInfo>();
            // The library handle is disposed at the end of the using block, so the sessions opened
            // here last only for this listing.
            using (IPkcs11Library pkcs11Library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, _bit4IdPath, AppType.MultiThreaded)) 
            {
                IList<ISlot> slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
                foreach (ISlot slot in slots)
                {
                    try
                    {
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        ITokenInfo tokenInfo = slot.GetTokenInfo();
                        var mechanism = slot.GetMechanismList();
                        _logger.LogError($"Slot {slotInfo?.SlotId}: {slotInfo?.SlotDescription}, Token: {tokenInfo?.Label}, Mechanisms: {string.Join(", ", mechanism)}");

                        // Stays null when the token holds no readable certificate or reading
                        // fails; the slot is still listed, with an empty holder name.
                        string userCertName = null;
                        using ISession session = slot.OpenSession(SessionType.ReadOnly);

                        try
                        {
                            List<IObjectAttribute> objectAttributes = new()
                            {
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                            };

                            List<IObjectHandle> certHandles = session.FindAllObjects(objectAttributes);
                            var certList = new List<X509Certificate2>();

                            foreach (var certHandle in certHandles)
                            {
                                List<IObjectAttribute> certValueAttribute = session.GetAttributeValue(certHandle, new List<CKA>
                                {
                                    CKA.CKA_VALUE
                                });

                                byte[] certBytes = certValueAttribute[0].GetValueAsByteArray();
                                if (certBytes != null && certBytes.Length > 0)
                                {
                                    var cert = new X509Certificate2(certBytes);
                                    certList.Add(cert);
                                }
                            }

                            // Picks the first certificate that is not self-signed and whose issuer
                            // name matches the subject of no certificate read from this slot.
                            // Names are compared as raw DER bytes.
                            var leafCert = certList.FirstOrDefault(c =>
                                !c.SubjectName.RawData.SequenceEqual(c.IssuerName.RawData) &&
                                !certList.Any(e => e.SubjectName.RawData.SequenceEqual(c.IssuerName.RawData)));

                            // When no certificate meets that rule, the first certificate read
                            // stands in. With no certificates at all, the holder name stays null.
                            if (leafCert != null)
                            {
                                userCertName = GetCertificateUserName(leafCert);
                            }
                            else if (certList.Count > 0)
                            {
                                userCertName = GetCertificateUserName(certList[0]);
                            }
                            
                            _logger.LogError($"Slot {slotInfo.SlotId}: Tìm thấy {certList.Count} certificate(s), User Cert Name: {userCertName}");
                        }
                        catch (Exception certEx)
                        {
                            _logger.LogWarning(certEx, $"Slot {slotInfo.SlotId}: Lỗi đọc certificate - {certEx.Message}");
                        }

                        result.Add(new SlotsInfo
                        {
                            Id = slotInfo.SlotId,
                            Description = slotInfo.SlotDescription,
                            SerialNumber = tokenInfo.SerialNumber,
                            ManufacturerId = slotInfo.ManufacturerId,
                            Label = tokenInfo.Label,
                            UserCertName = userCertName
                        });
                    }
                    catch (Exception)
                    {
                        // Ignore errors reading individual slots
                    }
                }

                // Reached only when every slot failed or the driver reported no slot with a token
                // present.
                if (result.Count == 0)
                {
                    throw new Exception("Không thể đọc được chứng chỉ từ bất kỳ USB nào. Vui lòng sử dụng chứng thư số hợp lệ từ ban cơ yếu");
                }

                return result;
            }
        }
        /// <summary>
        /// Lists slots starting from the USB side. Each detected device picks a driver by its
        /// vendor string, the driver is loaded, and every slot with a token present is read and
        /// tagged with that vendor. A driver that fails to load skips only that device, and a
        /// failing slot skips only that slot, so the result can mix slots from several drivers.
        /// </summary>
        private IEnumerable<SlotsInfo> GetSlotsUniversal()
        {
            var result = new List<SlotsInfo>();
            var usbTokens = _usbTokenDetector.DetectUsbTokens();
            
            _logger.LogInformation($"Phát hiện {usbTokens.Count} USB tokens: {string.Join(", ", usbTokens.Select(t => t.Name))}");
            
            // An empty detection ends the listing before any driver is loaded.
            if (usbTokens.Count == 0)
            {
                throw new Exception("Không phát hiện thiết bị ký số USB nào. Vui lòng kết nối thiết bị để tiếp tục.");
            }
            
            // Try each USB token with appropriate driver
            foreach (var usbToken in usbTokens)
            {
                // Passing TokenVendor.Unknown forces the keyword checks on the device's own name,
                // manufacturer and description. The vendor string therefore comes from what the
                // USB detector reported.
                var vendor = GetVendorDisplayName(TokenVendor.Unknown, usbToken);
                // Only this one vendor string switches to the second driver path. Every other
                // string, including the default fallback, loads the default library.
                var pkcsPath = vendor == "SafeNet" ? _safeNetPath : _bit4IdPath;
                try
                {
                    _logger.LogInformation($"Thử driver token: {usbToken.Name}: {pkcsPath}");
                    
                    using (IPkcs11Library pkcs11Library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, pkcsPath, AppType.MultiThreaded))
                    {
                        // Each pass enumerates every slot the loaded driver exposes, not only the
                        // slot of the current device, and each listed slot takes this pass's
                        // vendor string.
                        IList<ISlot> slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
                        
                        foreach (ISlot slot in slots)
                        {
                            // A second device of the same vendor lists the same slots again.
                            if (result.Any(r => r.Id == slot.SlotId && r.Vendor == vendor))
                                continue;
                            try
                            {
                                ISlotInfo slotInfo = slot.GetSlotInfo();
                                ITokenInfo tokenInfo = slot.GetTokenInfo();
                                var mechanisms = slot.GetMechanismList();

                                _logger.LogError($"Slot {slotInfo?.SlotId}: {slotInfo?.SlotDescription}, Token: {tokenInfo?.Label}, Mechanisms: {string.Join(", ", mechanisms)}");

                                // Check if this slot corresponds to our USB token
                                var matchedUsbToken = FindMatchingUsbToken(usbTokens, slotInfo, tokenInfo);
                                
                                // Filled from the certificate read in a read-only session without
                                // login, so only certificates the token exposes publicly can
                                // supply the name.
                                string userCertName = null;
                                
                                // Try to read certificate and get user name
                                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                                {
                                    try
                                    {
                                        // GetUserCert throws when the token holds no certificate
                                        // and returns null when every certificate is a CA
                                        // certificate. A null gives a null name; a throw is logged
                                        // and the slot is still listed.
                                        var userCert = GetUserCert(session);
                                        userCertName = GetCertificateUserName(userCert);
                                    }
                                    catch (Exception certEx)
                                    {
                                        _logger.LogWarning(certEx, $"Slot {slotInfo.SlotId}: Lỗi đọc certificate - {certEx.Message}");
                                    }
                                }
                                
                                // The Vendor set here is what _lstSlotVendor keeps for this slot
                                // id, and later logins use it to choose the driver.
                                result.Add(new SlotsInfo()
                                {
                                    Id = slotInfo.SlotId,
                                    Description = slotInfo.SlotDescription,
                                    SerialNumber = tokenInfo.SerialNumber,
                                    ManufacturerId = slotInfo.ManufacturerId,
                                    Label = tokenInfo.Label,
                                    UserCertName = userCertName,
                                    Vendor = vendor,
                                });
                            }
                            catch (Pkcs11Exception ex) when (ex.Message.Contains("CKR_TOKEN_NOT_RECOGNIZED") || (int)ex.RV == 0xE1)
                            {
                                // Slots whose token the driver does not recognize, matched either
                                // by the message text or by the numeric return value, are skipped
                                // with a warning. Other PKCS#11 and general errors are logged with
                                // the stack trace, and that slot is likewise left out.
                                _logger.LogWarning($"Bỏ qua slot không nhận diện được: {slot.SlotId} - {ex.Message}");
                                continue;
                            }
                            catch (Pkcs11Exception ex)
                            {
                                _logger.LogWarning(ex, $"Không thể đọc slot: {slot.SlotId}: {ex.Message}. {ex.StackTrace}");
                                // Ignore errors reading individual slots
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, $"Không thể đọc slot: {slot.SlotId}: {ex.Message}. {ex.StackTrace}");
                                // Ignore errors reading individual slots
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures loading the library or listing its slots; the loop moves on
                    // to the next detected device.
                    _logger.LogWarning(ex, $"Driver {pkcsPath} không hoạt động cho token {usbToken.Name}: {ex.Message}");
                    continue;
                }
            }
            
            // Devices were detected, but no driver yielded a readable slot.
            if (result.Count == 0)
            {
                throw new Exception($"Phát hiện {usbTokens.Count} thiết bị USB token nhưng không thể kết nối PKCS#11. Vui lòng kiểm tra driver.");
            }
            
            // Replaced only after at least one slot was listed, so a failed listing leaves the
            // previous mapping in place.
            _lstSlotVendor = result.Select(r => new SlotVendor { SlotId = r.Id, Vendor = r.Vendor}).ToList();
            return result;
        }

        /// <summary>
        /// Find matching USB token by comparing slot info with detected USB tokens
        /// </summary>
        private UsbTokenInfo FindMatchingUsbToken(List<UsbTokenInfo> usbTokens, ISlotInfo slotInfo, ITokenInfo tokenInfo)
        {
            // Try to match by manufacturer or description keywords
            var slotDesc = slotInfo.SlotDescription?.ToLowerInvariant() ?? "";
            // Returns the first detected device that matches the slot, or null when nothing
            // matches; all text is lowercased first. A device matches when its manufacturer
            // contains, or is contained in, the slot's manufacturer id, or when its name or
            // description contains a slot-description word longer than three characters. For a
            // slot description "usb token reader", only "token" and "reader" are tried, so a
            // device named "smart token" matches.
            var manufacturer = slotInfo.ManufacturerId?.ToLowerInvariant() ?? "";
            var serialNumber = tokenInfo.SerialNumber?.ToLowerInvariant();
            
            return usbTokens.FirstOrDefault(usb => 
            {
                var usbName = usb.Name?.ToLowerInvariant() ?? "";
                var usbManufacturer = usb.Manufacturer?.ToLowerInvariant() ?? "";
                var usbDesc = usb.Description?.ToLowerInvariant() ?? "";
                
                // Match by manufacturer
                if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(usbManufacturer))
                {
                    // The enclosing test skips this check when either manufacturer is empty,
                    // because an empty string would be contained in every other string.
                    if (usbManufacturer.Contains(manufacturer) || manufacturer.Contains(usbManufacturer))
                        return true;
                }
                
                // Match by common keywords
                var keywords = slotDesc.Split(' ').Where(k => k.Length > 3);
                foreach (var keyword in keywords)
                {
                    if (usbName.Contains(keyword) || usbDesc.Contains(keyword))
                        return true;
                }
                
                return false;
            });
        }
        
        /// <summary>
        /// Lấy tên certificate (CN từ Subject)
        /// </summary>
        private string GetCertificateUserName(X509Certificate2 cert)
        {
            // Tries, in order: the subject's simple name, a CN parsed from the subject string, the
            // e-mail name, the DNS name, and finally ParseNameFromSubject, trimming each accepted
            // value. A null certificate yields null, and a blank subject after every attempt
            // yields a fixed unknown-name text. Any exception is logged and becomes a fixed error
            // text instead of propagating, so slot listing never fails on a name.
            if (cert == null)
                return null;
            
            try
            {
                // Lấy CN (Common Name) từ Subject Distinguished Name
                var subject = cert.GetNameInfo(X509NameType.SimpleName, false);
                if (!string.IsNullOrWhiteSpace(subject))
                {
                    return subject.Trim();
                }
                
                // Fallback: parse CN from subject string
                var cn = GetCommonNameFromSubject(cert.Subject);
                if (!string.IsNullOrWhiteSpace(cn))
                {
                    return cn.Trim();
                }
                
                // Fallback: Try to get email or other identifiers
                var email = cert.GetNameInfo(X509NameType.EmailName, false);
                if (!string.IsNullOrWhiteSpace(email))
                {
                    return email.Trim();
                }
                
                // Fallback: Try to get DNS name
                var dns = cert.GetNameInfo(X509NameType.DnsName, false);
                if (!string.IsNullOrWhiteSpace(dns))
                {
                    return dns.Trim();
                }
                
                // Last resort: parse from subject string
                if (!string.IsNullOrWhiteSpace(cert.Subject))
                {
                    return ParseNameFromSubject(cert.Subject);
                }
                
                _logger.LogWarning($"Không thể lấy tên từ certificate. Subject: {cert.Subject}");
                return "Tên không xác định";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi khi lấy tên từ certificate");
                return "Lỗi đọc tên";
            }
        }
        
        /// <summary>
        /// Splits the subject on commas and returns, trimmed, the value of the first part that
        /// starts with CN= in any letter case. For "CN=Test User, O=Example, C=US" the parts are
        /// "CN=Test User", "O=Example" and "C=US", giving "Test User". With no CN part or a blank
        /// subject it returns null.
        /// </summary>
        private string GetCommonNameFromSubject(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return null;
            
            try
            {
                var parts = subject.Split(',');
                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    {
                        return trimmed.Substring(3).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Lỗi parse CommonName từ subject: {subject}");
            }
            
            return null;
        }
        
        /// <summary>
        /// Parse name from subject string (fallback method)
        /// </summary>
        private string ParseNameFromSubject(string subject)
        {
            // Tries a case-insensitive CN= regex capture up to the next comma first. Without a CN,
            // it splits on commas and equals signs and returns the first trimmed piece longer than
            // three characters. For "O=Example Org, C=US" the pieces are "O", "Example Org", " C"
            // and "US", so "Example Org" is returned. If no piece qualifies, or parsing throws,
            // the whole subject is returned, cut to 50 characters plus an ellipsis when longer.
            if (string.IsNullOrWhiteSpace(subject))
                return null;
                
            try
            {
                // Extract CN (Common Name) first
                var cnMatch = Regex.Match(subject, @"CN=([^,]+)", RegexOptions.IgnoreCase);
                if (cnMatch.Success)
                {
                    return cnMatch.Groups[1].Value.Trim();
                }
                
                // Extract other name patterns
                var parts = subject.Split(new char[] { ',', '=' });
                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    if (trimmed.Length > 3 && 
                        !trimmed.Equals("CN", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.Equals("OU", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.Equals("O", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.Equals("C", StringComparison.OrdinalIgnoreCase))
                    {
                        return trimmed;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Lỗi parse name từ subject: {subject}");
            }
            
            // Final fallback
            return subject.Length > 50 ? subject.Substring(0, 50) + "..." : subject;
        }

        /// <summary>
        /// Get appropriate vendor display name
        /// </summary>
        private string GetVendorDisplayName(TokenVendor detectedVendor, UsbTokenInfo matchedUsbToken)
        {
            // A known detected vendor wins and is returned as its enum name. Otherwise the
            // device's lowercased name, manufacturer and description are checked against keyword
            // groups in a fixed order, so a device matching several groups takes the first. A null
            // device or no match yields the default string below, which in turn selects the
            // default driver path.
            if (detectedVendor != TokenVendor.Unknown)
                return detectedVendor.ToString();
                
            if (matchedUsbToken != null)
            {
                var name = matchedUsbToken.Name?.ToLowerInvariant() ?? "";
                var manufacturer = matchedUsbToken.Manufacturer?.ToLowerInvariant() ?? "";
                var description = matchedUsbToken.Description?.ToLowerInvariant() ?? "";
                
                if (name.Contains("safenet") || name.Contains("etoken") || 
                    manufacturer.Contains("safenet") || manufacturer.Contains("gemalto") ||
                    description.Contains("etoken"))
                    return "SafeNet";
                    
                if (name.Contains("bit4id") || name.Contains("minidriver") ||
                    manufacturer.Contains("bit4id") || description.Contains("bit4id"))
                    return "Bit4id";
                    
                if (name.Contains("vnpt") || manufacturer.Contains("vnpt") || description.Contains("vnpt"))
                    return "VNPT";
                    
                if (name.Contains("fpt") || manufacturer.Contains("fpt") || description.Contains("fpt"))
                    return "FPT";
                    
                if (name.Contains("viettel") || manufacturer.Contains("viettel") || description.Contains("viettel"))
                    return "Viettel";
            }
            
            return "Bit4id"; // Default fallback
        }


        /// <summary>
        /// Reads every certificate object's DER value and returns the first one that has no
        /// basic-constraints extension or one that does not mark a certificate authority. A token
        /// without certificates throws InvalidTokenException, while a token holding only CA
        /// certificates yields null.
        /// </summary>
        private X509Certificate2 GetUserCert(ISession session)
        {
            var certAttrs = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
            };
            var certs = session.FindAllObjects(certAttrs);

            if (certs.Count == 0)
                throw new InvalidTokenException("Không tìm thấy certificate trong token");

            X509Certificate2 userCert = null;

            foreach (var certHandle in certs)
            {
                var certAttr = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE });
                // The certificate is parsed outside the try, so bytes that cannot be parsed throw
                // out of this method instead of skipping that object.
                var cert = new X509Certificate2(certAttr[0].GetValueAsByteArray());

                try
                {
                    // Optional: Skip CA or root cert
                    var bc = cert.Extensions.OfType<X509BasicConstraintsExtension>()
                                            .FirstOrDefault();
                    // An exception while reading extensions is swallowed, and the loop moves to
                    // the next certificate.
                    if (bc == null || !bc.CertificateAuthority)
                    {
                        userCert = cert; // chọn cert cá nhân
                        break;
                    }
                }
                catch
                {
                }
            }

            return userCert;
        }
        /// <summary>
        /// The vendor argument is overwritten with the vendor stored for slotId, or null when that
        /// slot was never listed. The steps run in order: log in, find an RSA signing key, collect
        /// every X.509 certificate, validate the certificate whose CKA_ID matches the key, then
        /// build the chain through IPdfSigner. Any exception is logged, its message is copied to
        /// message, and null is returned instead of throwing.
        /// </summary>
        public SignSession? Login(ulong slotId, string pin, ref string vendor, out string message)
        {
            message = string.Empty;
            // Each login checks the certificate of the token it opens.
            _isChecked = false;
            ISession session = null;
            try
            {
                vendor = _lstSlotVendor.FirstOrDefault(r => slotId == r.SlotId)?.Vendor;
                // On success the session stays open and logged in inside the returned SignSession.
                session = GetSession(slotId, pin);
                // Tìm private key có khả năng ký
                var privateKeyHandle = FindSigningPrivateKey(session);

                // Tìm certificate tương ứng (nếu cần xác minh chuỗi)
                var allCertHandles = FindCorrespondingCertificate(session);

                // Kiểm tra certificate còn hạn và khớp
                ValidateCertificate(session, allCertHandles, privateKeyHandle);
         
                // Trả về thông tin ký (hoặc xử lý tiếp theo)
                return new SignSession
                {
                    Session = session,
                    PrivateKey = privateKeyHandle,
                    Certificates = _pdfSigner.ConvertHandlesToChain(session, allCertHandles)
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi khi kiểm tra đăng nhập token");
                message = ex.Message;
                // A session opened before the failure is closed, which also logs it out.
                session?.Dispose();
                return null;
            }
        }
        /// <summary>
        /// Chooses the driver in two stages. First the stored vendor string selects one of the two
        /// bundled paths. Then, when that string maps to a TokenVendor, the driver manager's path
        /// for the current process bitness replaces it; an error from that lookup keeps the bundled
        /// path. The library is then loaded, the slot is located by id, and a read-write session is
        /// opened with a user login.
        /// </summary>
        private ISession GetSession(ulong slotId, string pin)
        {
            var vendor = _lstSlotVendor.FirstOrDefault(r => slotId == r.SlotId)?.Vendor;
            var pkcsPath = vendor == "SafeNet" ? _safeNetPath : _bit4IdPath;
            if (_useMultiVendorSupport && !string.IsNullOrEmpty(vendor))
            {
                try
                {
                    var tokenVendor = ParseVendorString(vendor);
                    if (tokenVendor != TokenVendor.Unknown)
                    {
                        pkcsPath = _tokenDriverManager.GetDriverPath(tokenVendor, Environment.Is64BitProcess);
                        _logger.LogInformation("Using driver {Path} for vendor {Vendor}", pkcsPath, vendor);
                    }
                }
                catch (Exception driverEx)
                {
                    _logger.LogWarning(driverEx, "Fallback to default driver due to vendor resolution error: {Vendor}", vendor);
                }
            }

            var library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, pkcsPath, AppType.MultiThreaded);

            var slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(u => u.SlotId == slotId);
            // Also thrown when the token was removed after listing, since only slots with a token
            // present are searched.
            if (slot == null)
            {
                library.Dispose();
                throw new InvalidTokenException("không phát hiện usb token");
            }
            ISession session = null;
            try
            {
                session = slot.OpenSession(SessionType.ReadWrite);
                session.Login(CKU.CKU_USER, pin);
            }
            catch (Pkcs11Exception ex)
            {
                // Known login failures become InvalidTokenException with a display message, and any
                // other failure is thrown as it is; either way the session and library are
                // released. A user who is already logged in counts as success, and the session is
                // returned as it is.
                if (ex.RV != CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    session?.Dispose();
                    library.Dispose();
                }
                switch (ex.RV)
                {
                    case CKR.CKR_PIN_INCORRECT:
                        throw new InvalidTokenException("PIN không đúng");
                    case CKR.CKR_PIN_LOCKED:
                        throw new InvalidTokenException("Token bị khóa do nhập sai PIN");
                    case CKR.CKR_USER_ALREADY_LOGGED_IN:
                        return session;
                    case CKR.CKR_PIN_LEN_RANGE:
                        throw new InvalidTokenException("Độ dài PIN không hợp lệ");
                    case CKR.CKR_TOKEN_NOT_PRESENT:
                        throw new InvalidTokenException("Token không có");
                    case CKR.CKR_DEVICE_ERROR:
                        throw new InvalidTokenException("Lỗi thiết bị token");
                    default:
                        throw;
                }
            }
            return session;
        }
        /// <summary>
        /// Maps a vendor string to TokenVendor by lowercase keyword and recognizes only two vendor
        /// groups. Everything else, including null or blank, is Unknown, which keeps the bundled
        /// driver path in GetSession.
        /// </summary>
        private TokenVendor ParseVendorString(string vendor)
        {
            if (string.IsNullOrWhiteSpace(vendor))
                return TokenVendor.Unknown;
                
            var v = vendor.ToLowerInvariant();
            if (v.Contains("safenet") || v.Contains("etoken") || v.Contains("gemalto")) return TokenVendor.SafeNet;
            if (v.Contains("bit4id") || v.Contains("minidriver")) return TokenVendor.Bit4id;
            return TokenVendor.Unknown;
        }
        /// <summary>
        /// Delegates to IPdfSigner.Sign and returns the signed PDF stream. A null or unsuccessful
        /// result throws InvalidOperationException, which is not caught here and reaches the caller
        /// unchanged, as does any exception other than Pkcs11Exception.
        /// </summary>
        public Stream SignFile(SignRequest signRequest)
        {
            try
            {
                var signResult = _pdfSigner.Sign(signRequest);

                if (signResult == null)
                    throw new InvalidOperationException("Có lỗi trong quá trình ký và trả kết quả");

                if (!signResult.Success)
                    throw new InvalidOperationException(signResult.ErrorMessage);

                return signResult.SignedPdf;
            }
            catch (Pkcs11Exception ex)
            {
                _logger.LogError(ex, "PKCS#11 exception caught: {Message}", ex.Message);

                // Each known return value logs a technical label and yields a display message, and
                // unlisted values fall to a generic message. The result is thrown as
                // InvalidTokenException carrying only the display text; the original exception was
                // logged just above.
                string userMessage = ex.RV switch
                {
                    CKR.CKR_DEVICE_ERROR or CKR.CKR_DEVICE_REMOVED =>
                        LogAndReturn("Token bị ngắt kết nối", "Thiết bị ký số đã bị rút ra hoặc gặp sự cố. Vui lòng kiểm tra lại."),

                    CKR.CKR_SESSION_HANDLE_INVALID =>
                        LogAndReturn("Session không hợp lệ", "Phiên làm việc với thiết bị ký số không hợp lệ. Vui lòng thử lại."),

                    CKR.CKR_USER_NOT_LOGGED_IN =>
                        LogAndReturn("Chưa đăng nhập vào token", "Bạn chưa đăng nhập vào thiết bị ký số. Vui lòng đăng nhập và thử lại."),

                    CKR.CKR_KEY_HANDLE_INVALID =>
                        LogAndReturn("Key ký không hợp lệ hoặc không tồn tại", "Không tìm thấy khóa ký hợp lệ trên thiết bị. Vui lòng kiểm tra lại."),

                    CKR.CKR_MECHANISM_INVALID or CKR.CKR_MECHANISM_PARAM_INVALID =>
                        LogAndReturn("Cơ chế ký không được hỗ trợ", "Thiết bị ký số không hỗ trợ kiểu ký này. Vui lòng chọn lại cơ chế ký."),

                    CKR.CKR_ARGUMENTS_BAD =>
                        LogAndReturn("Tham số truyền vào không hợp lệ", "Dữ liệu truyền vào thiết bị ký số không hợp lệ. Vui lòng thử lại."),

                    CKR.CKR_FUNCTION_FAILED =>
                        LogAndReturn("Hàm C_Sign thất bại - có thể do token bị rút trong lúc ký", "Thiết bị ký số có thể đã bị rút ra trong quá trình ký. Vui lòng cắm và thử lại."),

                    _ =>
                        LogAndReturn("Lỗi không xác định khi ký", "Xảy ra lỗi không xác định trong quá trình ký số. Vui lòng thử lại.")
                };

                throw new InvalidTokenException(userMessage);
            }
            
        }
        /// <summary>
        /// Lets each switch arm log its label and produce the display text in a single expression.
        /// </summary>
        private string LogAndReturn(string logMessage, string userMessage)
        {
            _logger.LogError($"{logMessage}");
            return userMessage;
        }
        /// <summary>
        /// Searches for RSA private keys flagged for signing and marked private. Under PKCS#11,
        /// private objects are visible only after the user logs in, so this search must follow
        /// GetSession. With several matches, the first handle in the token's search order is used;
        /// with none, it throws.
        /// </summary>
        private IObjectHandle FindSigningPrivateKey(ISession session)
        {
            var privKeyAttrs = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true)
                };

            var privKeys = session.FindAllObjects(privKeyAttrs);

            if (privKeys.Count == 0)
                throw new Exception("Không tìm thấy private key có thể ký");

            return privKeys[0];
        }
        /// <summary>
        /// Returns every X.509 certificate object on the token, not one chosen certificate. The
        /// same list feeds ValidateCertificate, which pairs it with the key, and
        /// ConvertHandlesToChain. An empty result throws.
        /// </summary>
        private List<IObjectHandle> FindCorrespondingCertificate(ISession session)
        {
            var certAttrs = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                };

            var certs = session.FindAllObjects(certAttrs);
            if (certs.Count == 0)
                throw new Exception("Không tìm thấy certificate tương ứng");

            return certs;
        }
        /// <summary>
        /// Runs once per login. It reads the certificate whose CKA_ID bytes equal the
        /// private key's CKA_ID and checks its validity period, digital-signature key usage, RSA
        /// key size and signature algorithm. Each failure throws InvalidTokenException with a
        /// display message.
        /// </summary>
        private void ValidateCertificate(ISession session, List<IObjectHandle> allCertHandles, IObjectHandle privateKeyHandle)
        {
            if (_isChecked)
                return;
            var privateKeyId = session.GetAttributeValue(privateKeyHandle, new List<CKA> { CKA.CKA_ID });
            byte[] privateKeyIdBytes = privateKeyId[0].GetValueAsByteArray();

            // Ids are compared byte for byte, and the first certificate with an identical id wins;
            // no match throws below.
            var correspondingCertHandle = allCertHandles.FirstOrDefault(certHandle =>
            {
                var certId = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_ID });
                var certIdBytes = certId[0].GetValueAsByteArray();

                return certIdBytes.SequenceEqual(privateKeyIdBytes);
            });
            if (correspondingCertHandle == null)
                throw new InvalidTokenException("Không tìm thấy chứng chỉ gắn với private key.");

            // Lấy certificate từ token
            var certAttr = session.GetAttributeValue(correspondingCertHandle, new List<CKA> { CKA.CKA_VALUE });
            byte[] certBytes = certAttr[0].GetValueAsByteArray();
            // The validity window is checked against local time, so a certificate that is not yet
            // valid is rejected as well as one past its end date.
            var certificate = new X509Certificate2(certBytes);

            // Check còn hạn
            if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
                throw new InvalidTokenException("Chứng chỉ đã hết hạn.");

            // Check DigitalSignature usage
            var keyUsageExt = certificate.Extensions["2.5.29.15"] as X509KeyUsageExtension;
            if (keyUsageExt != null)
            {
                var usage = keyUsageExt.KeyUsages;
                if ((usage & X509KeyUsageFlags.DigitalSignature) == 0)
                    throw new InvalidTokenException("Chứng chỉ không có quyền Digital Signature.");
            }

            // Check RSA 2048-bit
            var rsaPublicKey = certificate.GetRSAPublicKey();
            // Keys shorter than 2048 bits are rejected, so a 1024-bit key fails while 2048-bit and
            // 3072-bit keys pass.
            if (rsaPublicKey.KeySize < 2048)
                throw new InvalidTokenException("Độ dài khóa RSA phải từ 2048 bit trở lên.");

            // Check thuật toán ký
            var sigAlg = certificate.SignatureAlgorithm.FriendlyName;
            // The check is a substring test on the friendly name, so "sha256RSA", "sha384RSA" and
            // "sha512RSA" pass and "sha1RSA" fails.
            if (!sigAlg.Contains("sha256", StringComparison.OrdinalIgnoreCase) && !sigAlg.Contains("sha384", StringComparison.OrdinalIgnoreCase) && !sigAlg.Contains("sha512", StringComparison.OrdinalIgnoreCase))
                throw new InvalidTokenException("Thuật toán hash phải là SHA256 hoặc cao hơn.");
            _isChecked = true;
        }
        /// <summary>
        /// Opens the slot's bundled driver, chosen from the stored vendor string without the driver
        /// manager. It reports which of two RSA PKCS#1 hashing mechanisms the token lists, using
        /// the labels "SHA1" and "SHA-256". A token listing neither returns an empty list, and a
        /// slot id with no token present throws. The library is disposed before returning.
        /// </summary>
        public List<string> GetSupportedSignMechanisms(ulong slotId)
        {
            var vendor = _lstSlotVendor.FirstOrDefault(r => slotId == r.SlotId)?.Vendor;
            var pkcsPath = vendor == "SafeNet" ? _safeNetPath : _bit4IdPath;
            using (var library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, pkcsPath, AppType.MultiThreaded))
            {
                var slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(u => u.SlotId == slotId);
                if (slot == null)
                    throw new Exception("Không tìm thấy slot");

                var mechanisms = slot.GetMechanismList();
                var supported = new List<string>();

                if (mechanisms.Contains(CKM.CKM_SHA1_RSA_PKCS))
                    supported.Add("SHA1");

                if (mechanisms.Contains(CKM.CKM_SHA256_RSA_PKCS))
                    supported.Add("SHA-256");

                return supported;
            }
        }
        /// <summary>
        /// Uses the same non-CA certificate choice as slot listing and returns its subject's simple
        /// name, read through the session passed in.
        /// </summary>
        public string GetSignerName(ISession session)
        {
            return GetUserCert(session)?.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }

    }
}
