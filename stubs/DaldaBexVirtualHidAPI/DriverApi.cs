// Stand-in for the DaldaBex virtual HID driver and its API. Each driver is a loopback TCP port; the
// host side (a browser or the OS, here any program) connects to it and exchanges 64-byte HID reports.
// Ports: DALDABEX_HID_PORT_ACCESSKEY (default 8449), DALDABEX_HID_PORT_SMARTPHONE (default 8448).
// Enable/Disable keep the driver's state in <CommonApplicationData>/daldabex-hid/<driver>.disabled;
// a disabled driver takes no host.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DaldaBexVirtualHidAPI
{
    public class Constants
    {
        public enum DriverName
        {
            AccessKey,
            SmartPhone
        }
    }

    public class DriverApi
    {
        const int ReportSize = 64;
        readonly Constants.DriverName _name;
        readonly object _lock = new object();
        TcpListener _listener;
        TcpClient _host;

        public DriverApi(Constants.DriverName name)
        {
            _name = name;
        }

        public int Port
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("DALDABEX_HID_PORT_" + _name.ToString().ToUpperInvariant());
                return string.IsNullOrEmpty(setting) ? (_name == Constants.DriverName.AccessKey ? 8449 : 8448) : int.Parse(setting);
            }
        }

        string StatePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "daldabex-hid", _name + ".disabled"); }
        }

        /// <summary>Opens the driver's port for the host.</summary>
        public void Connect()
        {
            lock (_lock)
            {
                if (_listener != null)
                    return;
                _listener = new TcpListener(IPAddress.Loopback, Port);
                _listener.Start();
            }
        }

        /// <summary>Drops the current host; the next read waits for a host to connect again.</summary>
        public void Reconnect()
        {
            lock (_lock)
            {
                _host?.Close();
                _host = null;
            }
            Connect();
        }

        NetworkStream Host()
        {
            TcpClient host;
            lock (_lock)
                host = _host;
            while (host == null)
            {
                TcpClient accepted = _listener.AcceptTcpClient();
                if (!IsEnable())
                {
                    accepted.Close();
                    continue;
                }
                lock (_lock)
                    host = _host = accepted;
            }
            return host.GetStream();
        }

        /// <summary>Reads one report from the host, waiting for a host first.</summary>
        public byte[] ReadBytes(int count)
        {
            NetworkStream stream = Host();
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("The host closed the device.");
                read += n;
            }
            return buffer;
        }

        public void WriteBytes(byte[] report)
        {
            TcpClient host;
            lock (_lock)
                host = _host;
            if (host == null)
                throw new IOException("No host is connected.");
            byte[] buffer = new byte[ReportSize];
            Array.Copy(report, buffer, Math.Min(report.Length, ReportSize));
            host.GetStream().Write(buffer, 0, buffer.Length);
        }

        public bool Enable()
        {
            if (File.Exists(StatePath))
                File.Delete(StatePath);
            return true;
        }

        public bool Disable()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, DateTime.Now.ToString("o"));
            lock (_lock)
            {
                _host?.Close();
                _host = null;
            }
            return true;
        }

        public bool IsEnable()
        {
            return !File.Exists(StatePath);
        }
    }
}
