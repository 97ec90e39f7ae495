/*
 * Drives a remote Linux shell over telnet to stop server processes, reboot the target, remount a
 * partition read-write, remove, copy and link files, sync disks, and inspect or erase QSPI flash.
 * Each public operation builds a fresh TelnetWrapper, hooks OnDataAvailable and OnDisconnect to
 * it, logs in through login, then sends shell commands and uses WaitforEcho to wait for the
 * learned prompt. OnDataAvailable appends incoming text to a shared receive buffer, and callers
 * empty that buffer before each command so a wait only sees that command's reply. WaitforEcho
 * hands the buffer back and empties it again. Sessions end with "exit", a disconnect and a bounded
 * wait for the disconnect event. Depending on the method, failures are either rethrown as wrapped
 * exceptions or reported through OnDisplayMsg and returned as false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using Net.Graphite.Telnet;
using De.Mud.Telnet;
using LorneLor.ECUtilsMain;

namespace SMCServerLoader
{
    ///<summary>
    /// Class which specifies the interface for the glue class.  This class chooses
    /// the method of communication and implements it.
    ///</summary>
    public class RenbetixTelnet
    {
        /// <summary>
        /// Logging sink. When it is null, every LogWrite call is skipped, and OnDataAvailable
        /// writes the received text to the console instead.
        /// </summary>
        LorneLor.ECUtilsMain.ECUtils    oECUtils = null;
        /// <summary>
        /// Credentials sent at the login prompt. Both stay "anonymous" until Authenticate or the
        /// properties replace them, and they are read only inside login.
        /// </summary>
        private string strUsername = "anonymous";
        private string strPassword = "anonymous";
        private TelnetWrapper      t;
        /// <summary>
        /// Set from the wrapper right after Connect and cleared only by OnDisconnect.
        /// WaitForDisconnect polls it to learn whether the disconnect event has arrived.
        /// </summary>
        private bool               bConnectedState = false;
        /// <summary>
        /// Chooses what WaitforEcho logs: the full received text when true, or only "Telnet
        /// Authenticated." when false. Each public method sets it to true before connecting.
        /// </summary>
        private Boolean            bTelnetEcho = true;
        /// <summary>
        /// Receive buffer that OnDataAvailable appends to and that the polling helpers search with
        /// Contains. Callers empty it before sending a command so that older replies cannot satisfy
        /// the next wait.
        /// </summary>
        private string             strTelRcv = "";
        /// <summary>
        /// Serialises the append in OnDataAvailable with the read-and-clear in WaitforEcho, so a
        /// chunk arriving at that moment lands either in the returned response or in the next one.
        /// </summary>
        private readonly object    oTelRcvLock = new object();
        public  string             strBootFlag = "0x0E";

        public string Username {
            get { return strUsername; }
            set { strUsername = value; }
        }

        public string Password {
            get { return strPassword; }
            set { strPassword = value; }
        }
        

        public event DisplayMsgHandler OnDisplayMsg;
        public event WaitRestartHandler OnWaitRestart;
        /// <summary>
        /// Raised once at the end of every WaitforEcho call, whether or not the expected text
        /// arrived, so a caller can advance a progress display once per command.
        /// </summary>
        public event ProgressBarHandler OnProgressBar;
        

        /// <summary>
        /// Ctor to initialize the object
        /// </summary>
        public RenbetixTelnet(LorneLor.ECUtilsMain.ECUtils poECUtils)
        {
            // The logger may be null; every use below checks for that or uses the null-conditional
            // operator.
            oECUtils = poECUtils;
        }


        /// <summary>
        /// Sets the username and password to use for the telnet authentication.
        /// </summary>
        /// <param name="pstrUsername">The username</param>
        /// <param name="pstrPassword">The password</param>
        public void Authenticate(string pstrUsername, string pstrPassword)
        {
            // Only stores the values; they take effect at the next login, which happens inside
            // each public operation.
            this.Username = pstrUsername;
            this.Password = pstrPassword;
        }

        /// <summary>
        /// Returns the final value of the connected flag, so true means the disconnect event had
        /// still not arrived when time ran out. Every caller treats true only as a timeout to log,
        /// never as a failure.
        /// </summary>
        private bool WaitForDisconnect(int waitTimeInSeconds)
        {
            const int oneTimeout = 10;
            int i = 0;

            // Converts seconds into a number of 10 ms polls. Integer 1000 / 10 is 100, so a 5
            // second wait becomes 500 polls of about 10 ms each.
            waitTimeInSeconds *= 1000 / oneTimeout;

            // The post-increment allows exactly waitTimeInSeconds sleeps. The loop ends early as
            // soon as OnDisconnect clears the flag.
            while(bConnectedState == true && i++ < waitTimeInSeconds)
            {
                System.Threading.Thread.Sleep(oneTimeout);
            }
            return bConnectedState;
        }

        /// <summary>
        /// Logs in and works out the shell prompt to expect in later replies. The prompt is taken
        /// from the first marker found after the password is sent: "etalinux", then "SMC", then
        /// the last line of the text that arrived. If nothing arrived, the login fails.
        /// </summary>
        private bool login(TelnetWrapper t, out string prompt)
        {
            bool bStatus = false;
            string rspStr = "";
            prompt = "";
            // Emptying the buffer before connecting keeps text from an earlier session out of the
            // "login:" search. The out parameter is set here, so a caller's initial prompt value
            // is always replaced.
            strTelRcv = "";

            t.Connect();
            // The flag is taken from the wrapper at connect time, and only OnDisconnect later sets
            // it back to false.
            bConnectedState = t.Connected;
            t.Receive();
            // The 200 ms pause gives the server time to send its greeting before the first
            // one-second search for "login:".
            System.Threading.Thread.Sleep(200);
            int i = 0;
            // Up to three rounds. A round in which "login:" does not show up within about a second
            // sends nothing and just tries again, so a silent server ends with i at 3 after
            // roughly three seconds.
            for(; i < 3; ++i)
            {
                if (IsStringPresent("login:"))
                {
                    strTelRcv = "";
                    t.Send(this.Username + t.CR);
                    // The assignment keeps whether "Password:" appeared within 3 s. WaitforEcho
                    // also empties the buffer, and the next line clears it again before the
                    // password goes out.
                    if (bStatus = WaitforEcho("Password:", out rspStr, 3))
                    {
                        strTelRcv = "";
                        t.Send(this.Password + t.CR);
                        System.Threading.Thread.Sleep(200);
                        // Markers are tried in order, each polling up to about a second. A reply
                        // containing both "etalinux" and "SMC" therefore yields the etalinux
                        // prompt.
                        if (IsStringPresent("etalinux"))
                        {
                            prompt = "etalinux:~#";
                            break;
                        }
                        else if (IsStringPresent("SMC"))
                        {
                            prompt = "SMC:~#";
                            break;
                        }
                        else if(strTelRcv.Trim() != "")
                        {
                            // The prompt is the last line received; a banner before it is left out.
                            prompt = strTelRcv.Trim();
                            // Example: a reply "Welcome\r\nboard:/# " trims to
                            // "Welcome\r\nboard:/#", and the text after the last '\n' gives
                            // "board:/#". With no newline, LastIndexOf returns -1, the start index
                            // becomes 0 and the whole trimmed text is kept.
                            prompt = prompt.Substring(prompt.LastIndexOf('\n') + 1);
                            break;
                        }
                        else
                        {
                            // Nothing arrived after the password, so there is no prompt to wait
                            // for: the login fails.
                            bStatus = false;
                            break;
                        }
                    }
                    else
                    {
                        // When "Password:" did not arrive, a bare CR is sent to provoke a fresh
                        // login prompt for the next round.
                        strTelRcv = "";
                        t.Send(t.CR);
                    }
                }
            }
            // i is 3 only when no round reached a break. bStatus is false when the last password
            // wait failed or when nothing followed the password.
            if (bStatus == false || i == 3)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restarts the server
        /// </summary>
        /// <param name="strTargetIPAddress">IP address that we want to telnet to</param>
        /// <param name="iPort">Telnet port</param>
        public bool TelnetRestartServer(string strTargetIPAddress, int iPort)
        {
            // Sends "reboot" up to three times, waiting up to 10 s each time for the expected
            // text. Any failure, including a failed login, is thrown inside the try, caught below,
            // reported through OnDisplayMsg and returned as false, so this method does not throw
            // to its caller.
            bool bStatus = true;
            bool bEcho = true;
            string rspStr;
            // Placeholder only: login's out parameter replaces it before any use.
            string prompt = "/ #";
            int i = 0;

            t                      = new TelnetWrapper();
            t.Disconnected        += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable       += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType         = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname             = strTargetIPAddress;
            t.Port                 = iPort;
            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                 bTelnetEcho = true;

                if(login(t, out prompt))
                {
                    for(i = 0; i < 3; ++i)
                    {
                        // The buffer is emptied before each send so that only this attempt's reply
                        // can satisfy the wait.
                        strTelRcv = "";
                        t.Send("reboot" + t.CR);
                        string expectedString = "";
                        // With bEcho true the wait looks for the prompt learned at login. With it
                        // false, the wait looks for "NOW!" instead.
                        if(bEcho == false){
                            expectedString = "NOW!";
                        }
                        else{
                            expectedString = prompt;
                        }

                        // Each attempt waits up to 10 s, so three misses take about 30 s before
                        // the failure is thrown.
                        if (bStatus = WaitforEcho(expectedString, out rspStr, 10))
                        {
                            break;
                        }
                    }
                    if (i == 3)
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetRestartServer(): Could not reboot the server");
                    }

                    t.Disconnect();
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetRestartServer(): Could not login to the SMC to force a reboot.");
                }

                t.Disconnect();
            }
            catch(Exception ex)
            {
                // The null-conditional call skips reporting when nobody subscribed. The exception
                // is then turned into a false return.
                OnDisplayMsg?.Invoke("WARNING: TelnetRestartServer() exception:  " + ex.Message);
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }

        /// <summary>
        /// Kills the SMCServer and LxServer processes.
        /// </summary>
        public bool TelnetStopOldServer(string strTargetIPAddress, int iPort, bool m_bPointToPointNet)
        {

            // Logs in, kills SMCServer.elf and then LxServer.elf with retries, confirms through
            // "ps" that neither is still running, drains the echo and exits. Unlike
            // TelnetRestartServer, every failure here is rethrown to the caller, wrapped once more
            // by the catch below.
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";
            string killCmd = "pkill";
            int i = 0;

            t = new TelnetWrapper();
            t.Disconnected += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname = strTargetIPAddress;
            t.Port = iPort;
            if (oECUtils != null) {
                oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                // Telnet to the IP address assigned to the device.
                if (login(t, out prompt))
                {
                    // The kill command follows the prompt learned at login. "etalinux:~#" and
                    // "SMC:~#" select killall. Any other prompt, including one taken from the last
                    // received line, keeps pkill.
                    if (prompt.Contains("etalinux:~#") || prompt.Contains("SMC:~#"))
                    {
                        killCmd = "killall";
                    }
                    // Kill the old server.  Sometimes the first command doesn't take, so retry.
                    for (i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send(killCmd + " -9 SMCServer.elf" + t.CR);
                        // An attempt succeeds only when the prompt returns within 3 s and the
                        // reply lacks "not found", as when the shell reports an unknown command.
                        // For example, a reply "sh: pkill: not found\r\n/ #" fails that attempt
                        // and the command is sent again.
                        if ((bStatus = WaitforEcho(prompt, out rspStr, 3)) &&
                            !rspStr.Contains("not found"))
                        {
                            break;
                        }
                    }
                    // After three unsuccessful attempts i is 3. This includes the case where the
                    // prompt returned every time but the reply always said "not found".
                    if (bStatus == false || i == 3)
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetStopOldServer(): Could not get a prompt from the server");
                    }

                    // Kill the old server.  Sometimes the first command doesn't take, so retry.
                    for (i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send(killCmd + " -9 LxServer.elf" + t.CR);
                        if ((bStatus = WaitforEcho(prompt, out rspStr, 3)) &&
                            !rspStr.Contains("not found"))
                        {
                            break;
                        }
                    }
                    if (bStatus == false || i == 3)
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetStopOldServer(): Could not get a prompt from the server");
                    }

                    // The one-second pause gives the killed processes time to exit before they are
                    // listed.
                    System.Threading.Thread.Sleep(1000);

                    strTelRcv = "";
                    t.Send("ps" + t.CR);
                    // The buffer was emptied before "ps" was sent, so the echoes of the kill
                    // commands cannot affect the checks below.
                    if (bStatus = WaitforEcho(prompt, out rspStr, 3))
                    {
                        // A listing that mentions "SMCServer" but not the bracketed
                        // "[SMCServer.elf]" form counts as a live process. For example, "412 root
                        // SMCServer.elf" throws; a listing with only "[SMCServer.elf]" passes; a
                        // listing without "SMCServer" at all also passes.
                        if (!rspStr.Contains("[SMCServer.elf]") && rspStr.Contains("SMCServer")) {
                            // If we get a list of server processes without a defunct SMCServer.elf, then throw.
                            t.Disconnect();
                            throw new System.Exception("TelnetStopOldServer(): Could not kill SMCServer.elf");
                        }
                        // Same test for LxServer: the unbracketed name alone fails, while the
                        // bracketed form or no mention passes.
                        if (!rspStr.Contains("[LxServer.elf]") && rspStr.Contains("LxServer")) {
                            // If we get a list of server processes without a defunct LxServer.elf, then throw.
                            t.Disconnect();
                            throw new System.Exception("TelnetStopOldServer(): Could not kill LxServer.elf");
                        }
                    }
                    else
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetStopOldServer(): Could not get a prompt from the server");
                    }

                    // Send a CR to clear out the echo buffer so we don't get an echo on the next wait pass.
                    strTelRcv = "";
                    t.Send(t.CR);
                    // The result of this wait is ignored; the wait only drains the buffer and lets
                    // the prompt come back.
                    WaitforEcho(prompt, out rspStr, 3);

                   // Before we return, give the console a chance to clear.
                    System.Threading.Thread.Sleep(1000);

                    // "exit" asks the remote shell to close the session, and the 10 ms pause lets
                    // it go out before the local disconnect.
                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    // A true result means the disconnect event had not cleared the flag within 5
                    // s. That is only logged, and the method still succeeds.
                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }

                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetStopOldServer(): Could not login to the SMC to stop SMCServer.");
                }
            }
            catch (System.Exception ex)
            {
                t.Disconnect();
                // Exceptions thrown above already carry their own method prefix, so the rethrown
                // message reads like "TelnetStopOldServer() exception:  TelnetStopOldServer():
                // Could not kill SMCServer.elf".
                throw new System.Exception("TelnetStopOldServer() exception:  " + ex.Message);
            }

            // Every failing path above throws, so this return is only reached with bStatus true
            // from the "ps" wait.
            return bStatus;
        }


        /// <summary>
        /// Waits until the expected string shows up in the received telnet data.
        /// </summary>
        /// <param name="strExpected">The string to wait for</param>
        /// <param name="response">The data received while waiting</param>
        /// <param name="timeoutInSeconds">How long to wait</param>
        /// <returns>True if the expected string was received</returns>
        private bool WaitforEcho(string strExpected, out string response, int timeoutInSeconds)
        {
            response = "";
            // The wait is counted in 100 ms polls: a 3 s timeout gives 30 polls. With a timeout of
            // 0, the post-decrement check fails at once and the buffer is tested a single time
            // without sleeping.
            int count = timeoutInSeconds * 10;
            while (!strTelRcv.Contains(strExpected) && count-- > 0)
            {
                Thread.Sleep(100);
            }

            // The buffer is logged after the wait whether or not the expected text arrived, so
            // timeouts still leave the received text in the log.
            if (this.oECUtils != null)
            {
                if (bTelnetEcho)
                {
                    this.oECUtils.LogWrite(0, strTelRcv);
                }
                else
                {
                    this.oECUtils.LogWrite(0, "Telnet Authenticated.");
                }
            }
            // Read and clear happen under the same lock as the append, so this command's reply is
            // handed back and the next wait starts from an empty buffer.
            lock (oTelRcvLock)
            {
                response = strTelRcv;
                strTelRcv = "";
            }
            if (OnProgressBar != null)
            {
                OnProgressBar();
            }
            // The result is tested on the copy taken under the lock. Text that arrived after the
            // loop gave up but before the copy still counts as a match.
            return (response.Contains(strExpected));
        }
              
        /// <summary>
        /// Polls for about a second: after the first failed test there are at most 10 sleeps of 100
        /// ms. Unlike WaitforEcho it neither logs nor empties the buffer, so consecutive calls in
        /// login and GetLinuxPlatformType all search the same accumulated text.
        /// </summary>
        private bool IsStringPresent(string testString)
        {
            bool bStatus = false;
            int count = 10;    // Roughly a second
            // The assignment inside the condition keeps the last test result, which becomes the
            // return value once the count runs out.
            while(!(bStatus = strTelRcv.Contains(testString)) && count-- > 0)
            {
                Thread.Sleep(100);
            }
            return bStatus;
        }

        /// <summary>
        /// Method which is called when a telnet packet is received from and 
        /// event is fired.
        /// </summary>
        /// <param name="sender">Telnet wrapper class instance</param>
        /// <param name="e">Telnet packet that was sent from the telnet server</param>
        private void OnDataAvailable(object sender, DataAvailableEventArgs e)
        {
            lock (oTelRcvLock)
            {
                // Each chunk is appended rather than replacing the buffer, so a marker split
                // across two chunks is still found by Contains.
                strTelRcv += e.Data;
            }
            //output the data
            if (this.oECUtils == null) {
                // Without a logger, received text is echoed to the console as it arrives.
                Console.Write(e.Data);
            }
        }

        /// <summary>
        /// Method which is called when we get disconnected from the server by an event.
        /// </summary>
        /// <param name="sender">Class object wrapper</param>
        /// <param name="e">Empty event arguments</param>
        private void OnDisconnect(object sender, EventArgs e)
        {
            // Clearing this flag is what ends the polling in WaitForDisconnect.
            bConnectedState = false;
            if (this.oECUtils != null){
                this.oECUtils.LogWrite(0, "\nTelnet Disconnected.\n\n");
            }
        }

        /// <summary>
        /// Method which remounts the file system to RW mode
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetRemountPartionRW(string strTargetIPAddress, int iPort)
        {
            // Runs three steps in order, each with up to three attempts and 5 s waits:
            // force-unmount /media, mount /dev/mmcblk0p1 read-write on /media, then list mounts to
            // confirm the result. Each failure throws, and the catch rethrows it wrapped to the
            // caller.
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";
            string unmountCmd = "umount -f /media";
            string remountCmd = "mount -v -o rw /dev/mmcblk0p1 /media";
            string mountCmd = "mount";
            int i = 0;

            t = new TelnetWrapper();
            t.Disconnected        += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable       += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType         = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname             = strTargetIPAddress;
            t.Port                 = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    for(i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send(unmountCmd + t.CR);
                        // An attempt succeeds when the prompt returns and the reply does not
                        // contain "not found".
                        if ((bStatus = WaitforEcho(prompt, out rspStr, 5)) &&
                            !rspStr.Contains("not found"))
                        {
                            break;
                        }
                    }

                    if (bStatus == false || i == 3)
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetRemountPartionRW(): Could not unmount the RO file system");
                    }

                    for(i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send(remountCmd + t.CR);
                        if ((bStatus = WaitforEcho(prompt, out rspStr, 5)) &&
                            !rspStr.Contains("not found"))
                        {
                            break;
                        }
                    }
                    if (bStatus == false || i == 3)
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetRemountPartionRW(): Could not remount the file system as RW");
                    }

                    for(i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send(mountCmd + t.CR);
                        // Success requires the mount listing to show the device on /media as vfat
                        // with options starting with "rw". For example, a listing with "type vfat
                        // (ro," fails all three attempts and throws.
                        if ((bStatus = WaitforEcho(prompt, out rspStr, 5)) &&
                            rspStr.Contains("/dev/mmcblk0p1 on /media type vfat (rw"))
                        {
                            break;
                        }
                    }
                    if (bStatus == false || i == 3)
                    {
                        t.Disconnect();
                        throw new System.Exception("TelnetRemountPartionRW(): Could not remount the file system as RW");
                    }

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetRemountPartionRW(): Could not login to the SMC to remount file system RW.");
                }
            }
            catch(System.Exception ex)
            {
                t.Disconnect();
                // The rethrown message keeps the inner message after this method's prefix.
                throw new System.Exception("TelnetRemountPartionRW() exception:  " + ex.Message);
            }
            return bStatus;
        }

        public LinuxPlatformType GetLinuxPlatformType(string strTargetIPAddress, int iPort)
        {
            // Starting value of the result. Every successful match below sets it again, and a
            // failure to match throws instead.
            LinuxPlatformType linuxPlatformType = LinuxPlatformType.XilinxOriginal;

            t = new TelnetWrapper();
            t.Disconnected        += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable       += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType         = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname             = strTargetIPAddress;
            t.Port                 = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                // This method does not call login: it inspects whatever text arrives after
                // connecting and sends no credentials.
                strTelRcv = "";

                t.Connect();
                bConnectedState = t.Connected;
                t.Receive();
                // The 100 ms pause lets the first text arrive before the marker searches begin.
                System.Threading.Thread.Sleep(100);

                int i = 0;
                for (; i < 3; ++i)
                {
                    // Markers are tried in a fixed order: "SMC", then capitalised "Petalinux",
                    // then lower-case "petalinux", then "/ #". Each search polls up to about a
                    // second, so a round with no match takes about four seconds. Contains is
                    // case-sensitive; for example, "petalinux login:" matches neither of the first
                    // two and gives PetaLinux2014.
                    if (IsStringPresent("SMC"))
                    {
                        linuxPlatformType = LinuxPlatformType.PetaLinux2018;
                        break;
                    }
                    else if (IsStringPresent("Petalinux"))
                    {
                        linuxPlatformType = LinuxPlatformType.PetaLinux2015;
                        break;
                    }
                    else if (IsStringPresent("petalinux"))
                    {
                        linuxPlatformType = LinuxPlatformType.PetaLinux2014;
                        break;
                    }
                    else if (IsStringPresent("/ #"))
                    {
                        linuxPlatformType = LinuxPlatformType.XilinxOriginal;
                        break;
                    }
                    // After a round with no marker, the buffer is emptied and a CR is sent to draw
                    // more output from the server.
                    strTelRcv = "";
                    t.Send(t.CR);
                }

                // All three rounds failed to find a marker, so the platform is unknown and the
                // method throws; the catch rethrows it wrapped.
                if (i >= 3)
                {
                    t.Disconnect();
                    throw new System.Exception("GetLinuxPlatformType(): Telnet failed to connect");
                }

                t.Send("exit" + t.CR);
                System.Threading.Thread.Sleep(10);
                t.Disconnect();

                if (WaitForDisconnect(5) && this.oECUtils != null)
                {
                    this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                }
            }
            catch(System.Exception ex)
            {
                t.Disconnect();
                throw new System.Exception("GetLinuxPlatformType() exception:  " + ex.Message);
            }
            return linuxPlatformType;
        }

        /// <summary>
        /// Method which removes files 
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetRemoveFiles(string strTargetIPAddress, int iPort, string sourceDir, string fileSpec)
        {
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";
            int i = 0;


            t = new TelnetWrapper();
            t.Disconnected        += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable       += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType         = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname             = strTargetIPAddress;
            t.Port                 = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    // The prompt learned at login is the marker that shows the remote command has
                    // finished.
                    string prefix = prompt;

                    for(i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send("rm " + sourceDir + "/" + fileSpec + t.CR);
                        if (bStatus = WaitforEcho(prefix, out rspStr, 10))
                        {
                            break;
                        }
                    }
                    // The sync step runs only after rm succeeded. If all rm attempts failed, i is
                    // 3 and the test below throws.
                    if (bStatus && i != 3)
                    {
                        for(i = 0; i < 3; ++i)
                        {
                            strTelRcv = "";
                            t.Send("sync" + t.CR);
                            if (bStatus = WaitforEcho(prefix, out rspStr, 10))
                            {
                                break;
                            }
                        }
                    }
                    // Both loops share i, so after the sync loop this tests whether the sync
                    // attempts ran out.
                    if (bStatus == false || i == 3)
                    {
                        // This throw does not disconnect; the catch below calls Disconnect and
                        // turns the failure into a false return.
                        throw new System.Exception("Could not remove files on the target");
                    }

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetRemoveFiles(): Could not login to the SMC to remove old config files.");
                }
            }
            catch(System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetRemoveFiles() exception:  " + ex.Message);
                }
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }
        
        /// <summary>
        /// Method which copies files 
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetCopyFiles(string strTargetIPAddress, int iPort, string sourceDir, string destDir)
        {
            // Copies everything in sourceDir into destDir with a single "cp -f" that may take up
            // to 20 s, then runs "sync" with up to three attempts. Failures are reported through
            // OnDisplayMsg and returned as false.
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";
            int i = 0;


            t = new TelnetWrapper();
            t.Disconnected        += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable       += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType         = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname             = strTargetIPAddress;
            t.Port                 = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    strTelRcv = "";
                    // The wildcard after sourceDir is expanded by the remote shell, and -f lets
                    // existing files in destDir be replaced.
                    t.Send("cp -f " + sourceDir + "/*" + " " + destDir + t.CR);
                    string expectedResult = prompt;
                    if(bStatus = WaitforEcho(expectedResult, out rspStr, 20))
                    {
                        for(i = 0; i < 3; ++i)
                        {
                            strTelRcv = "";
                            t.Send("sync" + t.CR);
                            if (bStatus = WaitforEcho(expectedResult, out rspStr, 10))
                            {
                                break;
                            }
                        }
                    }
                    // If the copy wait fails, the sync loop never runs and i is still 0, so
                    // bStatus false is what triggers the throw.
                    if (bStatus == false || i == 3)
                    {
                        throw new System.Exception("Could not copy files on the target");
                    }

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if(WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }

                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetRemountPartionRW(): Could not login to the SMC to remount file system RW.");
                }
            }
            catch(System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetCopyFiles() exception:  " + ex.Message);
                }
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }


        /// <summary>
        /// Method which check to see if there is a symbolic link
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetCheckSymbolicLink(string strTargetIPAddress, int iPort, string sourceDir)
        {
            // Starts false, so a failed login or any exception returns false.
            bool bStatus = false;
            string rspStr;
            string prompt = "/ #";

            t = new TelnetWrapper();
            t.Disconnected         += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable        += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType          = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname              = strTargetIPAddress;
            t.Port                  = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    strTelRcv = "";
                    // find prints each symbolic link under sourceDir as a path beginning with
                    // sourceDir on its own line. Only one check is made, with a 1 s wait.
                    t.Send("find " + sourceDir + " -type l" + t.CR);
                    // Requiring a CRLF before sourceDir skips the echoed command line. For
                    // sourceDir "/media/lic", an output line "\r\n/media/lic/key" matches, while
                    // the echo "find /media/lic -type l" has sourceDir after a space and does not.
                    bStatus = WaitforEcho(("\r\n" + sourceDir), out rspStr, 1);

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if(WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetRemountPartionRW(): Could not login to the SMC to remount file system RW.");
                }

            }
            catch(System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetCreateSymbolicLink() exception:  " + ex.Message);
                }
                t.Disconnect();
            }
            return bStatus;
        }

        /// <summary>
        /// Method which removes the symbolic link
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetRemoveSymbolicLink(string strTargetIPAddress, int iPort, string sourceDir)
        {
            // Sends "unlink" on sourceDir once and returns whether the prompt came back within 1
            // s. A failed login is thrown, caught, reported and returned as false.
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";

            t = new TelnetWrapper();
            t.Disconnected         += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable        += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType          = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname              = strTargetIPAddress;
            t.Port                  = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    string expectedResult = prompt;
                    strTelRcv = "";
                    t.Send("unlink " + sourceDir + t.CR);
                    bStatus = WaitforEcho((expectedResult), out rspStr, 1);

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if(WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetRemountPartionRW(): Could not login to the SMC to remount file system RW.");
                }

            }
            catch(System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetCreateSymbolicLink() exception:  " + ex.Message);
                }
                t.Disconnect();  
                bStatus = false;
            }
            return bStatus;
        }

        
        /// <summary>
        /// Method which creates a symbolic link
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetCreateSymbolicLink(string strTargetIPAddress, int iPort, string sourcePath, string destPath)
        {
            // Checks whether sourcePath is already a symbolic link; if it is, nothing else is sent
            // and the method returns true. Otherwise it checks for /QSPIflash, then for the file
            // at destPath, and only if both exist does it link sourcePath to destPath and run
            // "sync" up to three times.
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";
            int i = 0;
            // Both flags start true, so each becomes false only when its test actually ran and
            // failed.
            bool fileExist = true;
            bool isQSPImounted = true;

            t = new TelnetWrapper();
            t.Disconnected += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname = strTargetIPAddress;
            t.Port = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    string expectedResult = prompt;

                    strTelRcv = "";
                    // "&& echo yes" prints "yes" only when test succeeds, so the output itself
                    // carries the answer.
                    t.Send("test -L " + sourcePath + " && echo yes" + t.CR);
                    // The wait requires "yes" right after a CRLF, so it matches the printed answer
                    // and not the "echo yes" text inside the echoed command.
                    bool symLinkExists = WaitforEcho((t.CRLF + "yes"), out rspStr, 1);
                    this.oECUtils?.LogWrite(0, "SymLink Status: " + (symLinkExists ? "True" : "False"));
                    if (!symLinkExists)
                    {
                        // The buffer is not cleared before these sends, but WaitforEcho empties it
                        // when it returns, so each later wait only sees text received since the
                        // previous wait.
                        t.Send("test -d /QSPIflash" + t.CR);
                        WaitforEcho(expectedResult, out rspStr, 1);
                        t.Send("echo $?" + t.CR);
                        // The exit status of the directory test is echoed, and success is judged
                        // by the reply containing "0", the status test gives when the directory
                        // exists.
                        isQSPImounted = WaitforEcho("0", out rspStr, 1);
                        if (isQSPImounted) {
                             t.Send("test -f " + destPath + " && echo yes" + t.CR);
                            fileExist = WaitforEcho((t.CRLF + "yes"), out rspStr, 1);
                            this.oECUtils?.LogWrite(0, "File Exist: " + (fileExist ? "True" : "False"));
                            if (fileExist) {
                                // -f lets ln replace whatever already sits at sourcePath with the
                                // new link to destPath.
                                t.Send("ln -s -f " + destPath + " " + sourcePath + t.CR);
                                bStatus = WaitforEcho(expectedResult, out rspStr, 10);

                                // i is still 0 when the link branch is skipped, so the i == 3
                                // check below only fires after three failed sync attempts.
                                for(i = 0; i < 3; ++i)
                                {
                                    strTelRcv = "";
                                    t.Send("sync" + t.CR);
                                    if (bStatus = WaitforEcho(expectedResult, out rspStr, 10))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (!fileExist) 
                    {
                        // Traced outcomes: link already present returns true. QSPI directory
                        // missing logs "QSPI was not found." and returns false without throwing.
                        // Destination file missing while the QSPI is present sets false here, then
                        // the else-if below throws, and the catch returns false.
                        bStatus = false;
                        if (this.oECUtils != null)
                        {
                            this.oECUtils.LogWrite(0, "Source file was not found.");
                        }
                    }
                    if (!isQSPImounted)
                    {
                        bStatus = false; 
                        if (this.oECUtils != null)
                        {
                            this.oECUtils.LogWrite(0, "QSPI was not found.");
                        }
                    }
                    else if (bStatus == false || i == 3)
                    {
                        // Reached when the link or sync step failed, or when the file was missing
                        // while the QSPI directory existed.
                        throw new System.Exception("Could not move a license file on the target");
                    }

                    // Sent on every path that did not throw, including the two logged failures
                    // above.
                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetCreateSymbolicLink(): Could not login to the SMC to remount file system RW.");
                }

            }
            catch (System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetCreateSymbolicLink() exception:  " + ex.Message);
                }
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }
        /// <summary>
        /// Method which syncs the file system 
        /// </summary>
        /// <param name="strTargetIPAddress">Target IP address</param>
        /// <param name="iPort">Telnet Port</param>
        public bool TelnetSyncFileSystem(string strTargetIPAddress, int iPort)
        {
            // Runs "sync" up to three times, allowing 20 s for the prompt each time. Failures are
            // reported through OnDisplayMsg and returned as false.
            bool bStatus = true;
            string rspStr;
            string prompt = "/ #";
            int i = 0;


            t = new TelnetWrapper();
            t.Disconnected += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname = strTargetIPAddress;
            t.Port = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    strTelRcv = "";
                    string expectedResult = prompt;
                    for(i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send("sync" + t.CR);
                        if (bStatus = WaitforEcho(expectedResult, out rspStr, 20))
                        {
                            break;
                        }
                    }
                    if (bStatus == false || i == 3)
                    {
                        throw new System.Exception("TelnetSyncFileSystem(): Could not sync the file system on the target");
                    }

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waing for telnet disconnect.  Continuing...");
                    }

                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetSyncFileSystem(): Could not login to the SMC to sync the file system.");
                }
            }
            catch(System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetSyncFileSystem() exception:  " + ex.Message);
                }
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }

        /// <summary>
        /// Runs "mount" up to three times with 20 s waits and returns whether the listing contains
        /// one exact entry. Not being mounted returns false without throwing; only failing to log
        /// in or get a listing goes through the catch.
        /// </summary>
        public bool TelnetIsQSPIMounted(string strTargetIPAddress, int iPort)
        {
            bool bStatus = true;
            string rspStr = "";
            string prompt = "/ #";
            int i = 0;


            t = new TelnetWrapper();
            t.Disconnected += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname = strTargetIPAddress;
            t.Port = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if(login(t, out prompt))
                {
                    strTelRcv = "";
                    string expectedResult = prompt;
                    for(i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send("mount" + t.CR);
                        if (bStatus = WaitforEcho(expectedResult, out rspStr, 20))
                        {
                            break;
                        }
                    }
                    if (bStatus == false || i == 3)
                    {
                        throw new System.Exception("TelnetIsQSPIMounted(): Could not get mount information from the target");
                    }

                    // This is an exact substring test on the last reply. For example,
                    // "(ro,relatime)" or any other option list for the same device returns false.
                    bStatus = rspStr.Contains("/dev/mtdblock1 on /QSPIflash type jffs2 (rw,relatime)");

                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waiting for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetIsQSPIMounted(): Could not login to the SMC to check the QSPI.");
                }
            }
            catch (System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetIsQSPIMounted() exception:  " + ex.Message);
                }
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }

        /// <summary>
        /// Runs flash_erase on /dev/mtd1 with start offset 0 and count 0, allowing up to 200 s per
        /// attempt. Three failed attempts can therefore take about 600 s before the failure is
        /// reported through OnDisplayMsg and returned as false.
        /// </summary>
        public bool TelnetEraseQSPI(string strTargetIPAddress, int iPort)
        {
            bool bStatus = true;
            string rspStr = "";
            string prompt = "/ #";
            int i = 0;


            t = new TelnetWrapper();
            t.Disconnected += new DisconnectedEventHandler(this.OnDisconnect);
            t.DataAvailable += new DataAvailableEventHandler(this.OnDataAvailable);
            t.TerminalType = "NETWORK-VIRTUAL-TERMINAL";
            t.Hostname = strTargetIPAddress;
            t.Port = iPort;

            if (this.oECUtils != null) {
                this.oECUtils.LogWrite(0, "Telnet Connecting ...");
            }

            try
            {
                bTelnetEcho = true;
                if (login(t, out prompt))
                {
                    strTelRcv = "";
                    string expectedResult = prompt;
                    for (i = 0; i < 3; ++i)
                    {
                        strTelRcv = "";
                        t.Send("flash_erase /dev/mtd1 0 0" + t.CR);
                        // The long wait covers the time the erase runs before the prompt comes
                        // back.
                        if (bStatus = WaitforEcho(expectedResult, out rspStr, 200))
                        {
                            break;
                        }
                    }
                    if (bStatus == false || i == 3)
                    {
                        throw new System.Exception("TelnetEraseQSPI(): Could not erase the QSPI on the target");
                    }

                    // Reached only after the prompt returned, so the erase command has finished
                    // before the session is closed.
                    t.Send("exit" + t.CR);
                    System.Threading.Thread.Sleep(10);
                    t.Disconnect();

                    if (WaitForDisconnect(5) && this.oECUtils != null)
                    {
                        this.oECUtils.LogWrite(0, "Timed out waiting for telnet disconnect.  Continuing...");
                    }
                }
                else
                {
                    t.Disconnect();
                    throw new System.Exception("TelnetIsQSPIMounted(): Could not login to the SMC to erase the QSPI.");
                }
            }
            catch (System.Exception ex)
            {
                if (OnDisplayMsg != null)
                {
                    OnDisplayMsg("WARNING: TelnetIsQSPIMounted() exception:  " + ex.Message);
                }
                t.Disconnect();
                bStatus = false;
            }
            return bStatus;
        }
    }
}
