namespace Service
{
    /// <summary>
    /// The service's names. It derives from the driver API's Constants, so Constants.DriverName names the
    /// driver API's enum here too, where Service.Constants hides the driver API's class.
    /// </summary>
    public class Constants : DaldaBexVirtualHidAPI.Constants
    {
        public enum SecurityKeyNames
        {
            SmartPhone,
            AccessKey,
            PassKey,
            PairingTool
        }
    }
}
