namespace Accesskey
{
    public static class Constants
    {
        /// <summary>The logo the command line prints above its help and status (art: a blank placeholder).</summary>
        public const string LogoBase64 = "";
    }
}
