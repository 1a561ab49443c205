/*
 * Adapts a PKCS#11 session and private key handle to iText's external signature interface, so the
 * signature itself is computed by the token through that session.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using iText.Signatures;

namespace Application.Common.Utilities;

public class Pkcs11Signature : IExternalSignature
{
    private readonly ISession _session;
    private readonly IObjectHandle _privateKey;
    private readonly string _encryptionAlgorithm;
    private readonly string _hashAlgorithm;

    public Pkcs11Signature(
        ISession session,
        IObjectHandle privateKey,
            string hashAlgorithm = "SHA-256",
            string encryptionAlgorithm = "RSA")
        {
            _session = session;
            _privateKey = privateKey;
            _hashAlgorithm = hashAlgorithm;
            _encryptionAlgorithm = encryptionAlgorithm;
        }
    
        public string GetHashAlgorithm() => _hashAlgorithm;
        public string GetEncryptionAlgorithm() => _encryptionAlgorithm;
    
        public byte[] Sign(byte[] message)
        {
            // CKM_SHA256_RSA_PKCS makes the token hash the message with SHA-256 and produce an RSA
            // PKCS#1 v1.5 signature, so iText passes raw bytes, not a digest. The session must
            // still be open when iText calls this.
            var mechanism = _session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
            return _session.Sign(mechanism, _privateKey, message);
        }
        public string GetDigestAlgorithmName()=>  "SHA-256";
        public string GetSignatureAlgorithmName() => "SHA256withRSA";
        public ISignatureMechanismParams GetSignatureMechanismParameters() => null; 
    }
