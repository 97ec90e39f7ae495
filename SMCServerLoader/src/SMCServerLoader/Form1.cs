/*
 * Builds the loader's window in code and turns each button click into one call on a shared helper:
 * LoaderFTP for moving files and folders, RenbetixTelnet for shell jobs on the controller,
 * ECBroadcast for the network search and ConfigFiles for merging configuration. The constructor
 * creates the FTP, telnet and config helpers once, all around the single ECUtils instance. Each
 * button's job reads its arguments from the text boxes at the moment of the click. Before every
 * job the form hands the current user and password to both the FTP and telnet helpers, then writes
 * the returned value, as text, or the exception message into the message box. Search fills Target
 * IP from the first controller listed, and the telnet buttons read that field through
 * TargetIPAddress.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorneLor.ECUtilsMain;

namespace SMCServerLoader
{
    /// <summary>
    /// The loader's main window. Its controls are built in code; each job has one button, fed from
    /// the fields above the buttons, and shows the code or result that came back.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The controls are public fields, and LoaderFTP receives this form in its constructor, so
        /// it can reach them.
        /// </summary>
        public ProgressBar progressBar1 = new ProgressBar();
        public TextBox txtTargetIP, txtUser, txtPassword, txtLocalPath, txtBackupFolder;
        public TextBox txtRemotePath, txtRemotePath2, txtLocation;
        public CheckBox chkOverwrite = new CheckBox();
        public TextBox txtMessages = new TextBox();
        /// <summary>
        /// Keyed by the caption given to AddButton; a second button with the same caption would
        /// replace the first entry, while both stay on the panel.
        /// </summary>
        public Dictionary<string, Button> dictButtons = new Dictionary<string, Button>();

        private TableLayoutPanel oFields = new TableLayoutPanel();
        private FlowLayoutPanel oButtons = new FlowLayoutPanel();
        private ECUtils oECUtils = new ECUtils();
        /// <summary>
        /// Null until the first Search creates it; FormClosed checks it before detaching.
        /// </summary>
        private ECBroadcast oECBroadcast;
        private LoaderFTP oLoaderFTP;
        private RenbetixTelnet oTelnet;
        /// <summary>
        /// Every telnet job uses port 23, the standard telnet port.
        /// </summary>
        private const int iTelnetPort = 23;
        private ConfigFiles oConfigFiles;

        public string TargetIPAddress
        {
            get { return txtTargetIP.Text; }
        }

        public Form1()
        {
            Text = "SMC Server Loader";
            Width = 760;
            Height = 700;
            oLoaderFTP = new LoaderFTP(this, oECUtils);
            oConfigFiles = new ConfigFiles(oECUtils);
            oTelnet = new RenbetixTelnet(oECUtils);
            // The telnet helper's messages go to txtMessages, and each of its progress events
            // advances the bar by its Step, which is set to 1 below.
            oTelnet.OnDisplayMsg += DisplayMsg;
            oTelnet.OnProgressBar += progressBar1.PerformStep;

            // Two columns, so each AddField call puts its label in the left cell and its text box
            // in the right one; the overwrite check box takes the next free cell.
            oFields.ColumnCount = 2;
            oFields.Dock = DockStyle.Top;
            oFields.AutoSize = true;
            txtTargetIP = AddField("Target IP", "");
            txtUser = AddField("User", "anonymous");
            txtPassword = AddField("Password", "anonymous");
            txtPassword.PasswordChar = '*';
            txtLocalPath = AddField("Local path", "");
            txtBackupFolder = AddField("Backup folder", "");
            txtRemotePath = AddField("Remote path", "");
            txtRemotePath2 = AddField("Second remote path", "");
            // TargetLocation parses this field as an integer for the FTP jobs.
            txtLocation = AddField("Location", "7");
            chkOverwrite.Text = "Overwrite";
            oFields.Controls.Add(chkOverwrite);

            oButtons.Dock = DockStyle.Top;
            oButtons.AutoSize = true;
            AddButton("Search", Search);
            // Concatenating with "" turns whatever value the call returns into text for
            // DisplayMsg; every button below uses the same idiom. The fourth argument is false
            // here and true on Get file, which is the only difference between the two buttons.
            AddButton("Send file", () => "" + oLoaderFTP.MoveFile(txtLocalPath.Text, txtRemotePath.Text, TargetLocation(), false, chkOverwrite.Checked));
            AddButton("Get file", () => "" + oLoaderFTP.MoveFile(txtLocalPath.Text, txtRemotePath.Text, TargetLocation(), true, chkOverwrite.Checked));
            AddButton("Create folder", () => "" + oLoaderFTP.CreateTargetDirectory(TargetLocation()));
            AddButton("Send folder", () => "" + oLoaderFTP.MoveDir(txtLocalPath.Text, TargetLocation(), false, chkOverwrite.Checked));
            AddButton("Get folder", () => "" + oLoaderFTP.MoveDir(txtLocalPath.Text, TargetLocation(), true, chkOverwrite.Checked));
            AddButton("Merge config", MergeConfig);
            AddButton("Stop server", () => "" + oTelnet.TelnetStopOldServer(TargetIPAddress, iTelnetPort, false));
            AddButton("Reboot", () => "" + oTelnet.TelnetRestartServer(TargetIPAddress, iTelnetPort));
            AddButton("Remount RW", () => "" + oTelnet.TelnetRemountPartionRW(TargetIPAddress, iTelnetPort));
            AddButton("Platform", () => "" + oTelnet.GetLinuxPlatformType(TargetIPAddress, iTelnetPort));
            AddButton("Remove files", () => "" + oTelnet.TelnetRemoveFiles(TargetIPAddress, iTelnetPort, txtRemotePath.Text, txtRemotePath2.Text));
            AddButton("Copy files", () => "" + oTelnet.TelnetCopyFiles(TargetIPAddress, iTelnetPort, txtRemotePath.Text, txtRemotePath2.Text));
            AddButton("Sync", () => "" + oTelnet.TelnetSyncFileSystem(TargetIPAddress, iTelnetPort));
            AddButton("Check link", () => "" + oTelnet.TelnetCheckSymbolicLink(TargetIPAddress, iTelnetPort, txtRemotePath.Text));
            AddButton("Create link", () => "" + oTelnet.TelnetCreateSymbolicLink(TargetIPAddress, iTelnetPort, txtRemotePath.Text, txtRemotePath2.Text));
            AddButton("Remove link", () => "" + oTelnet.TelnetRemoveSymbolicLink(TargetIPAddress, iTelnetPort, txtRemotePath.Text));
            AddButton("QSPI mounted", () => "" + oTelnet.TelnetIsQSPIMounted(TargetIPAddress, iTelnetPort));
            AddButton("Erase QSPI", () => "" + oTelnet.TelnetEraseQSPI(TargetIPAddress, iTelnetPort));

            progressBar1.Dock = DockStyle.Top;
            progressBar1.Step = 1;
            txtMessages.Multiline = true;
            txtMessages.ReadOnly = true;
            txtMessages.ScrollBars = ScrollBars.Vertical;
            txtMessages.Dock = DockStyle.Fill;
            // Docked controls are laid out from the last one added, so oFields ends up at the very
            // top, then the buttons, then the bar, and the message box, added first, fills what is
            // left.
            Controls.Add(txtMessages);
            Controls.Add(progressBar1);
            Controls.Add(oButtons);
            Controls.Add(oFields);

            FormClosed += (sender, e) =>
            {
                if (oECBroadcast != null)
                {
                    oECBroadcast.Detach();
                }
            };
        }

        public void DisplayMsg(string strMsg)
        {
            // CRLF is first turned into LF so it is not doubled, then every LF becomes
            // Environment.NewLine, which a multiline TextBox needs in order to break a line. For
            // example, "a\r\nb\n" becomes "a\nb\n", then "a\r\nb\r\n", plus one more newline that
            // ends the message.
            txtMessages.AppendText(strMsg.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine);
        }

        /// <summary>
        /// Each call adds two cells, label then box, so the fields appear one per row in the order
        /// of the calls.
        /// </summary>
        private TextBox AddField(string strLabel, string strValue)
        {
            TextBox oTextBox = new TextBox();
            oTextBox.Text = strValue;
            oTextBox.Width = 560;
            oFields.Controls.Add(new Label() { Text = strLabel, AutoSize = true });
            oFields.Controls.Add(oTextBox);
            return oTextBox;
        }

        // Each button authenticates with the form's user and password, runs its job and shows
        // what came back; an exception is shown as a message.
        private void AddButton(string strJob, Func<string> oJob)
        {
            Button oButton = new Button();
            oButton.Text = strJob;
            oButton.AutoSize = true;
            oButton.Click += (sender, e) =>
            {
                // Authentication runs before every job, so a changed user or password takes effect
                // on the next click. An exception from authentication or from the job itself ends
                // up in the same catch.
                try
                {
                    oLoaderFTP.Authenticate(txtUser.Text, txtPassword.Text);
                    oTelnet.Authenticate(txtUser.Text, txtPassword.Text);
                    // The job runs on the UI thread inside the click handler, so the window does
                    // not repaint until it returns.
                    DisplayMsg(strJob + ": " + oJob());
                }
                catch (Exception ex)
                {
                    DisplayMsg(strJob + ": ERROR " + ex.Message);
                }
            };
            dictButtons[strJob] = oButton;
            oButtons.Controls.Add(oButton);
        }

        private int TargetLocation()
        {
            // Convert.ToInt32 throws FormatException on empty or non-numeric text and
            // OverflowException outside the int range; the button's catch shows either one as an
            // ERROR line.
            return Convert.ToInt32(txtLocation.Text);
        }

        private string Search()
        {
            int iCount;
            string strList;

            // The broadcast helper is created on the first search and reused on later ones.
            if (oECBroadcast == null)
            {
                oECBroadcast = new ECBroadcast(oECUtils);
            }
            oECBroadcast.ClearList();
            uint iStatus = oECBroadcast.SearchSMCs(out iCount, out strList, 6);
            // A non-zero status ends the search and shows only its description.
            if (iStatus != 0)
            {
                return oECBroadcast.GetErrorCodeDescription(iStatus);
            }

            // Controllers are read by index from the returned XML list. One whose system info
            // can't be read is reported and skipped, while a failed status read only leaves its
            // job status empty.
            for (int i = 0; i < iCount; i++)
            {
                // Only strJobStatus is initialised; it stays "" when ReadStatInfo fails and is
                // passed like that to GetJobStatusDescription.
                string strName, strSysInfo, strStatInfo, strJobStatus = "";
                oECUtils.ReadFromXML(strList, i, "Device", "name", out strName);
                uint iSysStatus = oECBroadcast.ReadSysInfo(strName, out strSysInfo);
                if (iSysStatus != 0)
                {
                    DisplayMsg(strName + ": " + oECBroadcast.GetErrorCodeDescription(iSysStatus));
                    continue;
                }
                if (oECBroadcast.ReadStatInfo(strName, out strStatInfo) == 0)
                {
                    oECUtils.ReadFromXML(strStatInfo, 0, "JobStatus", null, out strJobStatus);
                }
                // The address and version fields are read from the helper right after ReadSysInfo
                // for this name.
                DisplayMsg(strName + "  IP " + oECBroadcast.strCurrECAddress + "  server " + oECBroadcast.strCurrServerVer
                    + "  FPGA " + oECBroadcast.strCurrFpgaVer + "  ObjExt " + oECBroadcast.strCurrObjExtVer
                    + "  job status: " + oECBroadcast.GetJobStatusDescription(strJobStatus));
                // Only index 0 fills Target IP. If that controller's system info fails, the
                // continue above skips this step, and no later controller fills the field.
                if (i == 0)
                {
                    txtTargetIP.Text = oECBroadcast.strCurrECAddress;
                }
            }
            // The count includes controllers that were skipped above.
            return iCount + " controller(s) found";
        }

        private string MergeConfig()
        {
            string strStatus = "";
            // strStatus starts empty and can only change through ref. For example, a true result
            // with no status set shows "True ".
            bool bResult = oConfigFiles.MergeConfigFiles(txtLocalPath.Text, txtBackupFolder.Text, ref strStatus);
            return bResult + " " + strStatus;
        }
    }
}
