// Stand-in for BLE advertising: Start makes fresh advertising data (random, as a proximity ID) and
// keeps it for the given time; there is no radio here.
using System;
using System.Security.Cryptography;

namespace BluetoothHandler
{
    public class Advertiser
    {
        DateTime _until;
        string _data;

        public void Start(int milliseconds)
        {
            byte[] data = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(data);
            _data = BitConverter.ToString(data).Replace("-", "");
            _until = DateTime.Now.AddMilliseconds(milliseconds);
        }

        /// <summary>The data being advertised; null when nothing is.</summary>
        public string advertisingDataHex
        {
            get { return DateTime.Now < _until ? _data : null; }
        }
    }
}
