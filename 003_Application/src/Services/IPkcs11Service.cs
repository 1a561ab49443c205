/*
 * Contract for PKCS#11 token work: listing slots, PIN login that can update the vendor through
 * ref, signing a SignRequest, and querying mechanisms and signer names.
 */
using Core.Models;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Application.Services
{
    public interface IPkcs11Service
    {
        IEnumerable<SlotsInfo> GetSlots();
        SignSession? Login(ulong slotId, string pin, ref string? vendor, out string message);
        Stream SignFile(SignRequest signRequest);
        List<string> GetSupportedSignMechanisms(ulong slotId);

        string? GetSignerName(ISession session);
    }
}
