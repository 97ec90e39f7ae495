// The controller stand-in (a device is not rebuilt): plays one SMC on 127.0.0.1 (or --ip) over a folder.
// It answers the multicast probe and data requests of stubs/Broadcast.cs and serves the EC
// session of stubs/ECSession.cs; FTP (Ftp.cs) and telnet (Telnet.cs) unless --no-shell.
// Usage: SMCDevice --root DIR [--name SMC-1] [--ec-port N] [--ip 127.0.0.1] [--no-shell]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SMCDevice
{
    /// <summary>
    /// Main requires --root and otherwise exits with code 2; it then creates the device folder tree
    /// under that root and binds the session listener before any thread starts, so a port clash
    /// throws before the "ready" line is printed. Serve gives each accepted client its own
    /// background thread, prints any exception and then closes the client. DataXml is shared by the
    /// UDP reply path and the session GET path; it gives null for any type but 1 and 7, and the
    /// type 1 free space is in megabytes, capped at int.MaxValue. The main thread then sleeps
    /// forever.
    /// </summary>
    public class Program
    {
        public static string strDeviceIP = "127.0.0.1";

        public static string strRoot;
        public static string strName = "SMC-1";
        public static int iECPort = 8001;

        public static void Main(string[] args)
        {
            bool bShell = true;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root": strRoot = Path.GetFullPath(args[++i]); break;
                    case "--name": strName = args[++i]; break;
                    case "--ec-port": iECPort = Convert.ToInt32(args[++i]); break;
                    case "--ip": strDeviceIP = args[++i]; break;
                    case "--no-shell": bShell = false; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            if (null == strRoot)
            {
                Console.Error.WriteLine("Usage: SMCDevice --root DIR [--name SMC-1] [--ec-port N] [--ip 127.0.0.1] [--no-shell]");
                Environment.Exit(2);
            }
            foreach (string strDir in new string[] { "mnt/SMC/Config", "mnt/SMC/Log", "mnt/SMC/Data", "mnt/SMC/Jobs", "mnt/SMC/Fonts", "media", "QSPIflash", "var/volatile/tmp" })
            {
                Directory.CreateDirectory(Path.Combine(strRoot, strDir));
            }

            TcpListener oSessionListener = new TcpListener(IPAddress.Parse(strDeviceIP), iECPort);
            oSessionListener.Start();
            new Thread(() => RunBroadcastResponder()) { IsBackground = true }.Start();
            new Thread(() => Serve(oSessionListener, RunSession)) { IsBackground = true }.Start();
            if (bShell)
            {
                Ftp.Start();
                TcpListener oTelnetListener = new TcpListener(IPAddress.Parse(strDeviceIP), 23);
                oTelnetListener.Start();
                new Thread(() => Serve(oTelnetListener, Telnet.RunSession)) { IsBackground = true }.Start();
            }
            Console.WriteLine(strName + " ready on " + strDeviceIP + ", EC port " + iECPort + ", root " + strRoot);
            Thread.Sleep(Timeout.Infinite);
        }

        // Maps a device path such as /mnt/SMC/Config to its place under the root folder.
        public static string HostPath(string strDevicePath)
        {
            return Path.Combine(strRoot, strDevicePath.TrimStart('/'));
        }

        public static void Serve(TcpListener oListener, Action<TcpClient> oHandler)
        {
            while (true)
            {
                TcpClient oClient = oListener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        oHandler(oClient);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(strName + ": connection ended: " + ex.Message);
                    }
                    oClient.Close();
                }) { IsBackground = true }.Start();
            }
        }

        public static string DataXml(int iDataType)
        {
            switch (iDataType)
            {
                case 1:
                    long lFreeMB = new DriveInfo(strRoot).AvailableFreeSpace / (1024 * 1024);
                    return "<SysInfo><AVer>4.2.0</AVer><FPGAFirmVer>3.1</FPGAFirmVer><ObjExtVer>1.7</ObjExtVer>"
                        + "<IP>" + strDeviceIP + "</IP><NetMask>255.0.0.0</NetMask><MSN>" + strName + "-0001</MSN>"
                        + "<Port>" + iECPort + "</Port><StateCode>0</StateCode>"
                        + "<FreePermStorage>" + Math.Min(lFreeMB, int.MaxValue) + "</FreePermStorage></SysInfo>";
                case 7:
                    return "<StatInfo><StateCode>0</StateCode><JobStatus>0</JobStatus></StatInfo>";
                default:
                    return null;
            }
        }

        // "PROBE" -> "DEVICE name ip"; "DATA name type" -> "DATA name type xml" (this device only).
        private static void RunBroadcastResponder()
        {
            UdpClient oSocket = new UdpClient();
            oSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            oSocket.Client.Bind(new IPEndPoint(IPAddress.Any, 11000));
            oSocket.JoinMulticastGroup(IPAddress.Parse("224.168.100.2"), IPAddress.Parse(strDeviceIP));
            IPEndPoint oFrom = null;
            while (true)
            {
                string[] astrParts = Encoding.UTF8.GetString(oSocket.Receive(ref oFrom)).Split(' ');
                string strReply = null;
                if ("PROBE" == astrParts[0])
                {
                    strReply = "DEVICE " + strName + " " + strDeviceIP;
                }
                else if (3 == astrParts.Length && "DATA" == astrParts[0] && strName == astrParts[1])
                {
                    int iDataType;
                    string strXml = int.TryParse(astrParts[2], out iDataType) ? DataXml(iDataType) : null;
                    strReply = (null == strXml) ? null : "DATA " + strName + " " + iDataType + " " + strXml;
                }
                if (null != strReply)
                {
                    byte[] abReply = Encoding.UTF8.GetBytes(strReply);
                    oSocket.Send(abReply, abReply.Length, oFrom);
                }
            }
        }

        // "LOGIN address" -> "OK" for this device's own address, else "REFUSED";
        // "GET type" -> the xml once logged in; "LOGOUT" -> "BYE".
        private static void RunSession(TcpClient oClient)
        {
            StreamReader oReader = new StreamReader(oClient.GetStream());
            StreamWriter oWriter = new StreamWriter(oClient.GetStream()) { AutoFlush = true };
            bool bLoggedIn = false;
            string strLine;
            while (null != (strLine = oReader.ReadLine()))
            {
                string[] astrParts = strLine.Split(' ');
                int iDataType;
                if ("LOGIN" == astrParts[0])
                {
                    bLoggedIn = 2 == astrParts.Length && strDeviceIP == astrParts[1];
                    oWriter.WriteLine(bLoggedIn ? "OK" : "REFUSED");
                }
                else if ("GET" == astrParts[0] && bLoggedIn && 2 == astrParts.Length && int.TryParse(astrParts[1], out iDataType))
                {
                    oWriter.WriteLine(DataXml(iDataType) ?? "ERROR unknown data type");
                }
                else if ("LOGOUT" == astrParts[0])
                {
                    oWriter.WriteLine("BYE");
                    return;
                }
                else
                {
                    oWriter.WriteLine("ERROR");
                }
            }
        }
    }
}
