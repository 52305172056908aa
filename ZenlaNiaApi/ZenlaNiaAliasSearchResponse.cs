using System.Collections.Generic;

namespace ZenlaNia
{
    /// <summary>
    /// A structure for a single entry of the alias search results.
    /// </summary>
    public struct ZenlaNiaAliasSearchData
    {
        public string ID;
        /// <summary>
        /// Score is kept as a string, so callers must parse it before comparing or ranking entries.
        /// </summary>
        public string Score;
    }

    /// <summary>
    /// A structure for the response of the alias search operation.
    /// </summary>
    public struct ZenlaNiaAliasSearchResponse
    {
        /// <summary>
        /// As a struct field this list is null in a default instance until assigned.
        /// </summary>
        public List<ZenlaNiaAliasSearchData> ZenlaNiaAliasDataList;
        public ZenlaNiaStatusCode StatusCode;
    }
}
