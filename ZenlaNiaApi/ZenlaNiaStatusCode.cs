namespace ZenlaNia
{
    /// <summary>
    /// A generic result return code enumeration for ZenlaNiaService operations.
    /// </summary>
    public enum ZenlaNiaStatusCode
    {
        /// <summary>
        /// Success is zero and failures are negative, so callers can test for a value below zero.
        /// </summary>
        Success = 0,
        Fail = -1,
        PersonNotFound = -2
    }
}
