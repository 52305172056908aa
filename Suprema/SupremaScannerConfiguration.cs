/*
 * Result structs returned by SupremaApi for capture, identification and verification; each pairs
 * data with a status code, and any field left unset reads as zero, null or false.
 */
using BioMini;
using Suprema.Utilities;

namespace Suprema
{
    public struct SupremaFingerprintTemplate
    {
        public byte[] Data;
        public int Size;
        public int Quality;
        public bool IsQualityValid;
        public SupremaScannerStatusCode StatusCode;
    }

    public struct SupremaIdentificationResponce
    {
        public int IdentifiedIndex;
        public SupremaMatcherStatucCode StatusCode;
    }

    public struct SupremaVerificationResponce
    {
        public bool Verified;
        public SupremaMatcherStatucCode StatusCode;
    }
}
