namespace ZenlaNia
{
    /// <summary>
    /// A structure for the response of the biometric identification operation.
    /// </summary>
    public struct ZenlaNiaIdentificationResponse
    {
        public string ZenlaNiaID;
        /// <summary>
        /// Defaults to Success (zero) when the struct is created without setting it.
        /// </summary>
        public ZenlaNiaStatusCode StatusCode;
    }
}
