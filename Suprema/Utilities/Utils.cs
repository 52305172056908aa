/*
 * Static helpers around scanner results: a display name for each supported scanner model, and the
 * choice of the best template by quality.
 */
using BioMini.Resource;
using BioMini;
using System;
using System.Collections.Generic;

namespace Suprema.Utilities
{
    public class Utils
    {
        /// <summary>
        /// Each supported model maps to a fixed display name; any other value throws instead of
        /// returning a fallback.
        /// </summary>
        public static string GetScannerTypeString(UFS_SCANNER_TYPE ScannerType)
        {
            if (ScannerType == UFS_SCANNER_TYPE.SFR200)
                return "SFR200";
            else if (ScannerType == UFS_SCANNER_TYPE.SFR300)
                return "SFR300";
            else if (ScannerType == UFS_SCANNER_TYPE.SFR300v2)
                return "SFR300v2";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINIPLUS)
                return "BioMini Plus";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINIPLUS2)
                return "BioMini Plus 2";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINISLIM)
                return "BioMini SLIM";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINISLIM2)
                return "BioMini SLIM 2";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINISLIM2S)
                return "BioMini SLIM 2S";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINISLIM3)
                return "BioMini SLIM 3";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINISLIMS)
                return "BioMini SLIM S";
            else if (ScannerType == UFS_SCANNER_TYPE.BIOMINISLIM2WH)
                return "BioMini SLIM2 WH";
            else
                throw new Exception("Not supported scanner type!");
        }

        public static int GetBestTemplateIndexInQuality(List<SupremaFingerprintTemplate> templatesCollection)
        {
            Int32 index = 0;

            // Starts at the first entry and moves only on a strictly higher Quality, so ties keep
            // the earliest; qualities 40, 75, 75 give index 1. An empty list also returns 0, which
            // is not a valid index, and a null list throws.
            for (int i = 1; i < templatesCollection.Count; i++)
            {
                if (templatesCollection[i].Quality > templatesCollection[index].Quality)
                    index = i;
            }


            return index;
        }

        public static string GetErrorString(SupremaScannerStatusCode supremaScannerStatusCode)
        {
            return null; 
        }
    }
}
