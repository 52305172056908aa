using System;
using Service.Configuration;

namespace Service
{
    public static class Program
    {
        /// <summary>
        /// Service.exe AccessKey Card|ZenlaNia|Suprema, or Service.exe SmartPhone: starts the service
        /// under that name and mode.
        /// </summary>
        public static void Main(string[] args)
        {
            var name = (Constants.SecurityKeyNames)Enum.Parse(typeof(Constants.SecurityKeyNames), args.Length > 0 ? args[0] : "SmartPhone", true);
            var mode = args.Length > 1 ? (Config.AccesskeyMode)Enum.Parse(typeof(Config.AccesskeyMode), args[1], true) : Config.AccesskeyMode.None;
            ServiceManager.Service.Init(name, mode);
            ServiceManager.Service.Start();
        }
    }
}
