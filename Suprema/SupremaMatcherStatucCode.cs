/*
 * Matcher result codes, where OK is zero and failures are negative; SupremaApi casts UFMatcher
 * results straight into this type and also uses ERROR for its own setup failures.
 */
namespace Suprema
{
    public enum SupremaMatcherStatucCode
    {
        /// <summary>
        /// Result code
        /// </summary>
        OK = 0,
        ERROR = -1,
        ERR_NO_LICENSE = -101,
        ERR_LICENSE_NOT_MATCH = -102,
        ERR_LICENSE_EXPIRED = -103,
        ERR_NOT_SUPPORTED = -111,
        ERR_INVALID_PARAMETERS = -112,
        ERR_DATA_CORRUPTED = -113,
        ERR_NOT_INITIALIZED = -114,
        ERR_MATCH_TIMEOUT = -401,
        ERR_MATCH_ABORTED = -402,
        ERR_TEMPLATE_TYPE = -411,
        ERR_TEMPLATE_FORMAT = -412
    }
}
