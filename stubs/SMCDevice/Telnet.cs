// The stand-in's telnet server on 127.0.0.1:23: a login (root / PASSWORD_PLACEHOLDER) and a small
// shell with the commands RenbetixTelnet sends, each acting on the stand-in's root folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SMCDevice
{
    public class Telnet
    {
        private const string strPrompt = "SMC:~# ";

        // The controller's state: its two server processes and how /media is mounted (null: not).
        private static readonly string[] astrProcesses = { "SMCServer.elf", "LxServer.elf" };
        private static readonly HashSet<string> setRunning = new HashSet<string>(astrProcesses);
        private static string strMediaMode = "ro";
        private static readonly object oStateLock = new object();

        private int iLastStatus = 0;

        public static void RunSession(TcpClient oClient)
        {
            new Telnet().Run(oClient.GetStream());
        }

        private void Run(NetworkStream oStream)
        {
            Action<string> Write = strText =>
            {
                byte[] abData = Encoding.ASCII.GetBytes(strText);
                oStream.Write(abData, 0, abData.Length);
            };
            Write("SMC controller stand-in " + Program.strName + "\r\n\r\nlogin: ");
            string strUser = null;
            bool bLoggedIn = false;
            foreach (string strLine in ReadLines(oStream))
            {
                if (!bLoggedIn && null == strUser)
                {
                    strUser = strLine;
                    Write(strLine + "\r\nPassword: ");
                }
                else if (!bLoggedIn)
                {
                    bLoggedIn = "root" == strUser && "PASSWORD_PLACEHOLDER" == strLine;
                    strUser = null;
                    Write(bLoggedIn ? "\r\n" + strPrompt : "\r\nLogin incorrect\r\nlogin: ");
                }
                else
                {
                    StringBuilder sbOutput = new StringBuilder();
                    bool bClose = false;
                    lock (oStateLock)
                    {
                        try
                        {
                            iLastStatus = Execute(strLine.Trim(), sbOutput, ref bClose);
                        }
                        catch (Exception ex)
                        {
                            sbOutput.Append("sh: " + ex.Message + "\n");
                            iLastStatus = 1;
                        }
                    }
                    Write(strLine + "\r\n" + sbOutput.ToString().Replace("\n", "\r\n") + ("exit" == strLine.Trim() ? "" : strPrompt));
                    if (bClose)
                    {
                        return;
                    }
                }
            }
        }

        // A line ends at "\r" or "\n" ("\r\n" counts once).
        private static IEnumerable<string> ReadLines(NetworkStream oStream)
        {
            StringBuilder sbLine = new StringBuilder();
            int iPrevious = 0, iByte;
            while (-1 != (iByte = oStream.ReadByte()))
            {
                if ('\r' == iByte || ('\n' == iByte && '\r' != iPrevious))
                {
                    yield return sbLine.ToString();
                    sbLine.Clear();
                }
                else if ('\n' != iByte)
                {
                    sbLine.Append((char)iByte);
                }
                iPrevious = iByte;
            }
        }

        // Runs one command line (with "A && B"); returns its exit status.
        private int Execute(string strCommand, StringBuilder sbOutput, ref bool bClose)
        {
            int iAnd = strCommand.IndexOf(" && ");
            if (0 <= iAnd)
            {
                int iFirst = Execute(strCommand.Substring(0, iAnd), sbOutput, ref bClose);
                return (0 == iFirst) ? Execute(strCommand.Substring(iAnd + 4), sbOutput, ref bClose) : iFirst;
            }
            string[] astrWords = strCommand.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (0 == astrWords.Length)
            {
                return iLastStatus;
            }
            string[] astrArgs = astrWords.Skip(1).Where(strArg => !strArg.StartsWith("-")).ToArray();
            string strLast = astrWords[astrWords.Length - 1];
            switch (astrWords[0])
            {
                case "killall":
                case "pkill":
                    if (setRunning.Remove(strLast))
                    {
                        return 0;
                    }
                    sbOutput.Append(astrWords[0] + ": " + strLast + ": no process killed\n");
                    return 1;
                // Prints a fixed table with fixed PIDs for the names still in setRunning, not a
                // live process list as real ps does.
                case "ps":
                    sbOutput.Append("  PID USER       VSZ STAT COMMAND\n    1 root      1640 S    init\n");
                    for (int i = 0; i < astrProcesses.Length; i++)
                    {
                        if (setRunning.Contains(astrProcesses[i]))
                        {
                            sbOutput.Append("  " + (312 + i) + " root     40960 S    /mnt/SMC/" + astrProcesses[i] + "\n");
                        }
                    }
                    return 0;
                case "reboot":
                    sbOutput.Append("The system is going down NOW!\n");
                    setRunning.UnionWith(astrProcesses);
                    bClose = true;
                    return 0;
                case "exit":
                    bClose = true;
                    return 0;
                case "mount":
                    if (0 < astrArgs.Length)
                    {
                        strMediaMode = strCommand.Contains("-o rw") ? "rw" : "ro";
                        sbOutput.Append("mount: /dev/mmcblk0p1 mounted on /media\n");
                        return 0;
                    }
                    if (null != strMediaMode)
                    {
                        sbOutput.Append("/dev/mmcblk0p1 on /media type vfat (" + strMediaMode + ",relatime)\n");
                    }
                    sbOutput.Append("/dev/mtdblock1 on /QSPIflash type jffs2 (rw,relatime)\n");
                    return 0;
                case "umount":
                    if (null == strMediaMode)
                    {
                        sbOutput.Append("umount: can't unmount /media: Invalid argument\n");
                        return 1;
                    }
                    strMediaMode = null;
                    return 0;
                case "rm":
                    return ForEachMatch(astrArgs[0], "rm: can't remove", sbOutput, strFile => File.Delete(strFile));
                case "cp":
                    return ForEachMatch(astrArgs[0], "cp: can't stat", sbOutput,
                        strFile => File.Copy(strFile, Path.Combine(Program.HostPath(astrArgs[1]), Path.GetFileName(strFile)), true));
                // Real sync flushes file-system buffers to storage; here it does nothing and
                // returns 0.
                case "sync":
                    return 0;
                case "find":
                    if (!Exists(Program.HostPath(astrArgs[0])))
                    {
                        sbOutput.Append("find: " + astrArgs[0] + ": No such file or directory\n");
                        return 1;
                    }
                    FindLinks(astrArgs[0], sbOutput);
                    return 0;
                case "unlink":
                    if (!Exists(Program.HostPath(astrArgs[0])))
                    {
                        sbOutput.Append("unlink: can't remove file '" + astrArgs[0] + "': No such file or directory\n");
                        return 1;
                    }
                    File.Delete(Program.HostPath(astrArgs[0]));
                    return 0;
                case "test":
                    string strPath = Program.HostPath(strLast);
                    bool bTrue = astrWords[1] == "-L" ? IsLink(strPath)
                        : astrWords[1] == "-f" ? File.Exists(strPath) : Directory.Exists(strPath);
                    return bTrue ? 0 : 1;
                // A shell expands $? wherever it appears. Here it is replaced only when it is the
                // last word, and then the rest of the line is not printed.
                case "echo":
                    sbOutput.Append(("$?" == strLast ? "" + iLastStatus : string.Join(" ", astrWords.Skip(1))) + "\n");
                    return 0;
                case "ln":
                    string strLink = Program.HostPath(astrArgs[1]);
                    if (Exists(strLink))
                    {
                        File.Delete(strLink);
                    }
                    File.CreateSymbolicLink(strLink, Program.HostPath(astrArgs[0]));
                    return 0;
                case "flash_erase":
                    DirectoryInfo oQSPI = new DirectoryInfo(Program.HostPath("/QSPIflash"));
                    foreach (FileSystemInfo oEntry in oQSPI.GetFileSystemInfos())
                    {
                        if (oEntry is DirectoryInfo && null == oEntry.LinkTarget)
                        {
                            ((DirectoryInfo)oEntry).Delete(true);
                        }
                        else
                        {
                            oEntry.Delete();
                        }
                    }
                    sbOutput.Append("Erasing 64 Kibyte @ 0 -- 100 % complete\n");
                    return 0;
                default:
                    sbOutput.Append("sh: " + astrWords[0] + ": not found\n");
                    return 127;
            }
        }

        private static bool Exists(string strHostPath)
        {
            return File.Exists(strHostPath) || Directory.Exists(strHostPath) || IsLink(strHostPath);
        }

        private static bool IsLink(string strHostPath)
        {
            return null != new FileInfo(strHostPath).LinkTarget;
        }

        // Runs oAction on each file that DIR/SPEC (wildcards in SPEC) names.
        private static int ForEachMatch(string strSpec, string strError, StringBuilder sbOutput, Action<string> oAction)
        {
            string strDir = Program.HostPath(strSpec.Substring(0, Math.Max(0, strSpec.LastIndexOf('/'))));
            string[] astrFiles = Directory.Exists(strDir) ? Directory.GetFiles(strDir, strSpec.Substring(strSpec.LastIndexOf('/') + 1)) : new string[0];
            foreach (string strFile in astrFiles)
            {
                oAction(strFile);
            }
            if (0 == astrFiles.Length)
            {
                sbOutput.Append(strError + " '" + strSpec + "': No such file or directory\n");
                return 1;
            }
            return 0;
        }

        // Prints the device path of every symbolic link at or under strDevicePath.
        private static void FindLinks(string strDevicePath, StringBuilder sbOutput)
        {
            string strHostPath = Program.HostPath(strDevicePath);
            if (IsLink(strHostPath))
            {
                sbOutput.Append(strDevicePath + "\n");
            }
            else if (Directory.Exists(strHostPath))
            {
                foreach (string strEntry in Directory.GetFileSystemEntries(strHostPath))
                {
                    FindLinks(strDevicePath.TrimEnd('/') + "/" + Path.GetFileName(strEntry), sbOutput);
                }
            }
        }
    }
}
