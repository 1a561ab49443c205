/*
 * Signs a PDF from a SignRequest, and turns the token's certificate handles into the ordered chain
 * (user, intermediate, root) that such a request carries.
 */
using Core.Models;
using iText.Commons.Bouncycastle.Cert;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Core.Interfaces;

public interface IPdfSigner
{
    SignResult Sign(SignRequest request);
    IX509Certificate[] ConvertHandlesToChain(ISession session, List<IObjectHandle> certHandles);
}
