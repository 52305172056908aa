/*
 * Parses the enrollment deep link and converts Suprema template types between their configuration
 * names and numeric codes.
 */
using System;

namespace Accesskey.Utilities
{
    public static class BiometricEnrollmentUtils
    {
        /// <summary>
        /// Positions of the slash-separated segments after the prefix; Challenge is segment 0.
        /// </summary>
        private enum DeepLinkParameterIndex
        {
            Challenge
        }

        private static string[] GetDeepLinkParams(string arg)
        {
            // An argument without the exact prefix throws. After the prefix is removed, a
            // remainder of abc/def splits into abc and def, and GetEnrollmentChallenge returns
            // abc.
            if (arg.StartsWith("daldabexak://bio.enrollment/"))
            {
                arg = arg.Remove(0, "daldabexak://bio.enrollment/".Length);
                return arg.Split('/');
            }
            throw new Exception("Invalid deeplink parameter: " + arg);
        }

        public static string GetEnrollmentChallenge(string arg)
        {
            return GetDeepLinkParams(arg)[(int)DeepLinkParameterIndex.Challenge];
        }

        /// <summary>
        /// Inverse of GetSupremaEnrollmentTemplateTypeName: each of the five names maps to one code
        /// and back. Matching is exact and case-sensitive, and any other name or code throws.
        /// </summary>
        public static int GetSupremaEnrollmentTemplateTypeCode(string typeName)
        {
            switch (typeName)
            {
                case "Xperix":
                    return 2001;
                case "ISO19794-2":
                    return 2002;
                case "ANSI378":
                    return 2003;
                case "ISO CARD COMPACT":
                    return 2004;
                case "ISO CARD NOMAL":
                    return 2005;
                default:
                    throw new Exception("Invalid Suprema enrollment template!");
            }
        }

        public static string GetSupremaEnrollmentTemplateTypeName(int typeCode)
        {
            switch (typeCode)
            {
                case 2001:
                    return "Xperix";
                case 2002:
                    return "ISO19794-2";
                case 2003:
                    return "ANSI378";
                case 2004:
                    return "ISO CARD COMPACT";
                case 2005:
                    return "ISO CARD NOMAL";
                default:
                    throw new Exception("Invalid Suprema enrollment template type!");
            }
        }
    }
}
