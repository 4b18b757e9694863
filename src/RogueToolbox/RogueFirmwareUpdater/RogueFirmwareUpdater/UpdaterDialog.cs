/*
 * Lists the RenreVo and Weltanex printers installed on this machine and sends PJL commands to the
 * chosen one as raw print data through RawPrinterHelper. A connect step reads version information
 * back from the printer, fills the labels and enables the other buttons. Those buttons then
 * download firmware images, audio files, demo jobs or a factory image into the printer's "a:/"
 * file system. Every transfer is an FSDOWNLOAD header carrying the byte count, followed directly
 * by the file bytes. szPrinterName, set when the list is filled or the selection changes, is the
 * target of every send. The version parsed at connect decides whether factory.srec may be
 * downloaded.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections;

using System.Drawing.Printing;
using Microsoft.Win32;


namespace RogueFirmwareUpdater
{
    public partial class UpdaterDialog : Form
    {
        /// <summary>
        /// Stays null only until initPrintersComboBox runs in the constructor; after that it is the
        /// selected printer name, or "" if no matching printer was found.
        /// </summary>
        private string szPrinterName = null;
        /// <summary>
        /// -1 means not yet checked, 1 means factory.srec is already on the printer, 0 means it is
        /// absent; buttonConnect_Click resets it to -1.
        /// </summary>
        private int factory_present = -1;
        /// <summary>
        /// The FWPRIMARY value from the last parsed INFO VERSIONS reply, compared as a string
        /// against "1.2.4" in buttonFactory_Click.
        /// </summary>
        private string version = "";
        public UpdaterDialog()
        {
            InitializeComponent();

            // populate combo box with options
            initPrintersComboBox();

            // append version number
            try {
                // Builds "major.minor.build" from the executable's file version; any failure
                // leaves the title unchanged.
                FileVersionInfo fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                String fvs = "" + fv.FileMajorPart + "." +fv.FileMinorPart + "." + fv.FileBuildPart;
                this.Text = this.Text + " " + fvs;
            }
            catch (Exception) { }

            // the AT file and the ST file must be both non-zero length else don't write anything
            try
            {
                // When both images are embedded as non-empty resources, the dialog is in
                // embedded-firmware mode and hides the audio, jobs and factory buttons; a failure
                // to read the resources leaves all buttons visible.
                Byte[] AT32UC3A = Properties.Resources.AT32UC3A.ToArray();
                Byte[] STM8L = Properties.Resources.STM8L.ToArray();
                if ((AT32UC3A.Length != 0) && (STM8L.Length != 0))
                {
                    buttonAddAudio.Hide();
                    buttonJobs.Hide();
                    buttonFactory.Hide();
                }
            }
            catch { }
            // Sets the final window title.
            this.Text = "RenreVo Rogue Firmware 12.27.48";
        }

        /// <summary>
        /// Fills comboPrinters with installed printers whose driver is one of the two Rogue
        /// drivers, selects one of them, and sets szPrinterName.
        /// </summary>
        private void initPrintersComboBox()
        {
            // get list of installed printers from Printer Settings
            ArrayList installedPrinters = new ArrayList(PrinterSettings.InstalledPrinters);

            // see if CurrentPrinter setting is in the registry
            RegistryKey rkName = Registry.CurrentUser;
            string currentPrinter = "";
            try {
                // OpenSubKey returns null when the key does not exist, so GetValue throws and is
                // swallowed; currentPrinter then stays "".
                currentPrinter = (string) rkName.OpenSubKey("SOFTWARE\\RenreVo\\RogueToolbox").GetValue("CurrentPrinter");
            }
            catch (Exception) { }

            int connectedPrinter = -1;

            // The code treats a 0 return from GetPrinter with a non-null driver name as a usable
            // printer record; driver names must match exactly.
            foreach (string printerName in installedPrinters) {
                UInt32 cbNeeded = 0;
                RawPrinterHelper.PRINTER_INFO_2 pinf = new RawPrinterHelper.PRINTER_INFO_2();
                if (0 == RawPrinterHelper.GetPrinter(printerName, out pinf, out cbNeeded) && pinf.pDriverName != null) {
                    if (pinf.pDriverName.Equals("RenreVo Rogue Trac") || pinf.pDriverName.Equals("RenreVo Rogue Sheet")) {
                        int val = comboPrinters.Items.Add(printerName);
                        // If several listed printers report a connection, the last one wins.
                        if (RawPrinterHelper.HasConnection(printerName)) {
                            connectedPrinter = val;
                        }
                    }
                }
            }

            if (comboPrinters.Items.Count > 0) {
                if (connectedPrinter >= 0) {
                    // Setting SelectedIndex raises SelectedIndexChanged, which also updates
                    // szPrinterName; the connected printer is then stored in the registry as the
                    // next default.
                    comboPrinters.SelectedIndex = connectedPrinter;
                    currentPrinter = "" + comboPrinters.SelectedItem;
                    // attempt to set registry
                    try {
                        rkName.CreateSubKey("SOFTWARE\\RenreVo\\RogueToolbox").SetValue("CurrentPrinter", currentPrinter, RegistryValueKind.String);
                    }
                    catch (Exception) { }
                }
                else
                {
                    // Without a connected printer the last saved name from the registry is used,
                    // and szPrinterName is set to that name below whether or not it is in the
                    // list.
                    comboPrinters.SelectedItem = currentPrinter;
                }
                szPrinterName = currentPrinter;
            }
            else {
                szPrinterName = "";
            }
        }

        private void buttonUpdateFirmware_Click(object sender, EventArgs e)
        {
            long length;
            string bufResult;
            string ss_FW = "RenreVo";
            // Read from the resources on each click; a zero-length image makes the method fall
            // back to .srec files in the working directory.
            Byte[] AT32UC3A = Properties.Resources.AT32UC3A.ToArray();
            Byte[] STM8L = Properties.Resources.STM8L.ToArray();
           
            // the AT file and the ST file must be both non-zero length else don't write anything
            Byte[] combinedTables = Properties.Resources.TABLES.ToArray();
            if ((AT32UC3A.Length != 0) && (STM8L.Length != 0))
            {
                // The TABLES resource goes out first as raw bytes, with no FSDOWNLOAD header of
                // its own.
                RawPrinterHelper.SendBytesToPrinter(szPrinterName, combinedTables);
                
                // For a 1000-byte STM8L image this sends ESC%-12345X@PJL FSDOWNLOAD SIZE=1000
                // NAME="a:/RenreVo/firmware/STM8L.srec" and a newline; the raw bytes must follow
                // immediately so the printer takes exactly that many bytes as file content.
                bufResult = "\x1B" + "%-12345X" +
                    "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", STM8L.Length) + " NAME=\"a:/" + ss_FW + "/firmware/STM8L.srec\"" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                RawPrinterHelper.SendBytesToPrinter(szPrinterName, STM8L);

                bufResult = "\x1B" + "%-12345X" +
                    "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", AT32UC3A.Length) + " NAME=\"a:/" + ss_FW + "/firmware/AT32UC3A.srec\"" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                RawPrinterHelper.SendBytesToPrinter(szPrinterName, AT32UC3A);

                bufResult = "\x1B" + "%-12345X@PJL" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                // SERVICE FIRMWARE is sent only after both images have been downloaded.
                bufResult = "\x1B" + "%-12345X@PJL SERVICE FIRMWARE\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
            }
            else {
                // The relative name resolves against the current working directory, not the
                // executable's folder.
                FileInfo fiSTM8L = new FileInfo("STM8L.srec");
                if (!fiSTM8L.Exists)
                {
                    MessageBox.Show(string.Format("{0} is not present", fiSTM8L.Name));
                    return;
                }

                length = fiSTM8L.Length;
                bufResult = "\x1B" + "%-12345X" +
                    "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/" + ss_FW + "/firmware/STM8L.srec\"" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                RawPrinterHelper.SendFileToPrinter(szPrinterName, fiSTM8L.Name);
                bufResult = "\x1B" + "%-12345X@PJL" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);

                // STM8L.srec has already been sent when this check runs, so a missing
                // AT32UC3A.srec stops after the first image and SERVICE FIRMWARE is never sent.
                FileInfo fiAT32UC3A = new FileInfo("AT32UC3A.srec");
                if (!fiAT32UC3A.Exists)
                {
                    MessageBox.Show(string.Format("{0} is not present", fiAT32UC3A.Name));
                    return;
                }

                length = fiAT32UC3A.Length;
                bufResult = "\x1B" + "%-12345X" +
                    "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/" + ss_FW + "/firmware/AT32UC3A.srec\"" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                RawPrinterHelper.SendFileToPrinter(szPrinterName, fiAT32UC3A.Name);
                bufResult = "\x1B" + "%-12345X@PJL" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);

                bufResult = "\x1B" + "%-12345X@PJL SERVICE FIRMWARE\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
            }
        }

        private const int READTIMEOUT = 5; // 5 seconds

        /// <summary>
        /// Polls the printer for a reply, returning "" when nothing arrives.
        /// </summary>
        private string GetBytesFromPrinter()
        {
            const int wait = 500;   // 0.5 sec
            string szResult = "";
            Byte[] buf = new Byte[1600 * 2];
            UInt32 dwCount;

            // The pre-decrement gives 9 reads, with a 500 ms sleep after each empty one, so an
            // unanswered read gives up after about 4.5 seconds.
            int retries = 10;
            while (--retries > 0)
            {
                if (0 == RawPrinterHelper.ReadFromPrinter(szPrinterName, buf, buf.Length, out dwCount) && dwCount > 0)
                {
                    // The whole 3200-byte buffer is decoded rather than only dwCount bytes, so a
                    // non-empty result is at least 800 characters long, with NUL characters after
                    // the reply; this is what lets GetResponse take fixed-length substrings
                    // without a length check.
                    szResult = UTF8Encoding.UTF8.GetString(buf);
                    break;
                }
                Thread.Sleep(wait);
            }
            return szResult;
        }

        const int PJL_DELAY = 15;  // milliseconds

        /// <summary>
        /// Reads replies until one starts with sPJL, more than MaxUSTATUS unsolicited USTATUS
        /// messages have arrived, or a read comes back empty; it returns the last reply read, even
        /// if that reply did not match.
        /// </summary>
        private string GetResponse(string sPJL)
        {
            const int MaxUSTATUS = 4; //if we get more than 4, then something is wrong
            const int wait_for_response = 100;  //0.1 sec

            string szResult = "";
            Boolean Done = false;
            int iUSTATUS = 0;
            while (!Done)
            {
                szResult = GetBytesFromPrinter();
                if (szResult.Length > 0)
                {
                    if (szResult.Substring(0, sPJL.Length) == sPJL)
                    {
                        Done = true;
                    }
                    else if (szResult.Substring(0, 12) == "@PJL USTATUS")
                    {
                        iUSTATUS++;
                    }
                    if (iUSTATUS > MaxUSTATUS)
                        Done = true;
                }
                else
                {
                    // An empty read ends the wait after a further 100 ms pause, and the result is
                    // "".
                    Thread.Sleep(wait_for_response);
                    Done = true;
                }
            }
            return (szResult);
        }

        /// <summary>
        /// Fills the version labels from key=value lines and returns how many recognised lines were
        /// found.
        /// </summary>
        private int parseVersionInfo(string s)
        {
            // Form feeds are separators as well, and the empty strings produced between CR and LF
            // are skipped because they contain no '='.
            string[] lines = s.Split(new char[] { '\r', '\n', '\f' });

            int numLines = 0; // min 5 valid entries
            foreach (string line in lines)
            {
                int i = line.IndexOf('=');
                // An '=' at index 0 or 1 is ignored, so a key needs at least two characters.
                if (i >= 2)
                {
                    // The checks use Contains in this order, and each line counts at most once; a
                    // repeated key is counted again and overwrites the earlier value.
                    if (line.Contains("MODEL"))
                    {
                        string curKeyVal = line.Substring(i + 1);
                        labelModelName.Text = curKeyVal;
                        numLines += 1;
                    }
                    else if (line.Contains("SERIALNUMBER"))
                    {
                        string curKeyVal = line.Substring(i + 1);
                        labelSerialNumber.Text = curKeyVal;
                        numLines += 1;
                    }
                    else if (line.Contains("FWPRIMARY"))
                    {
                        // "FWPRIMARY=1.2.5" has '=' at index 9, so the label and the version field
                        // become "1.2.5".
                        string curKeyVal = line.Substring(i + 1);
                        labelFirmware.Text = curKeyVal;
                        version = curKeyVal;
                        numLines += 1;
                    }
                    else if (line.Contains("FWSECONDARY"))
                    {
                        string curKeyVal = line.Substring(i + 1);
                        labelSTM8Ver.Text = curKeyVal;
                        numLines += 1;
                    }
                    else if (line.Contains("FWBOOTLOADER"))
                    {
                        string curKeyVal = line.Substring(i + 1);
                        labelBootloaderVer.Text = curKeyVal;
                        numLines += 1;
                    }
                }
            }
            return (numLines);
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {            
            // USTATUSOFF stops unsolicited status messages so that the INFO VERSIONS reply is
            // easier to pick out.
            string szCommand = "\x1B" + "%-12345X@PJL USTATUSOFF\n@PJL INFO VERSIONS\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, szCommand);
            Thread.Sleep(PJL_DELAY);
            string szResult = GetResponse("@PJL INFO VERSIONS");
            // Success needs at least five recognised lines, one for each of the five labels,
            // although duplicate lines also count.
            if (parseVersionInfo(szResult) >= 5) // can parse min 5 reasonable lines
            {
                factory_present = -1;
                buttonUpdateFirmware.Enabled = true;
                buttonAddAudio.Enabled = true;
                buttonFactory.Text = "Check for Factory.srec";
                buttonFactory.Enabled = true;
                buttonJobs.Enabled = true;
                // This is an ordinal-style string comparison, not a numeric one: "0.3.3" and
                // anything lower hide the factory button, while "0.4.0" keeps it visible.
                if (string.Compare(labelBootloaderVer.Text, "0.3.3") <= 0)
                {
                    buttonFactory.Visible = false;
                }
            }
            else {
                buttonUpdateFirmware.Enabled = false;
                buttonAddAudio.Enabled = false;
                buttonFactory.Enabled = false;
            }
        }

        // send DINQUIRE, get result
        private string DINQUIRE(string s)
        {
            // Sends a PJL DINQUIRE for variable s and returns the reply's value line, the raw
            // reply when it cannot be split, or "" when no reply arrives.
            string szResult = "";

            string UEL = "\x1B" + "%-12345X";
            string szCommand = "@PJL DINQUIRE " + s + "\r\n";
            string bufResult = UEL + szCommand;
            RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
            Thread.Sleep(PJL_DELAY);

            Boolean Done = false;
            while (!Done)
            {
                // The prefix match uses the full command, including its trailing CR LF.
                szResult = GetResponse(szCommand);
                if (szResult.Length > 0)
                {
                    // The test is > 0, so the variable name must appear after the start of the
                    // reply, as it does in the echoed command.
                    if (szResult.IndexOf(s) > 0)
                    {
                        string[] sres = szResult.Split(new char[] { '\r', '\n' });
                        if (sres.Length > 2)
                        {
                            // For "@PJL DINQUIRE LANGUAGE\r\nENGLISH\r\n" the split gives the
                            // command, "", "ENGLISH", so index 2 is the value.
                            szResult = sres[2];
                        }                        
                        Done = true;
                    }
                }
                else
                    break;
            }
            return szResult;
        }

        // get the printer name from the selection box
        private void comboPrinters_SelectedIndexChanged(object sender, EventArgs e)
        {
            szPrinterName = "" + comboPrinters.SelectedItem;
        }

        // take a folder, pass its contents to the printer
        private void buttonAddAudio_Click(object sender, EventArgs e)
        {
            string bufResult;
            //check for language, to ensure compatability
            string lang = DINQUIRE("LANGUAGE");

            FolderBrowserDialog folderSelected = new FolderBrowserDialog();

            if (DialogResult.OK == folderSelected.ShowDialog(this)) {
                // Only files directly inside the chosen folder are sent; subfolders are not
                // searched.
                string[] list = Directory.GetFiles(folderSelected.SelectedPath);
                foreach(string filename in list){
                    FileInfo fi = new FileInfo(filename);
                    long length = fi.Length;
                    string ss_FW = "RenreVo";
                    bufResult = "\x1B" + "%-12345X" +
                      "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/" + ss_FW + "/audio/" + lang + "/" + fi.Name + "\"" + "\n";
                    RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);

                    RawPrinterHelper.SendFileToPrinter(szPrinterName,filename);
                }            
            }
            // Runs whether or not a folder was chosen; a later connect re-enables the button but
            // leaves this text.
            buttonAddAudio.Text = "Audio downloaded";
            buttonAddAudio.Enabled = false;
        }

        /// <summary>
        /// The first click after connect lists the printer's firmware folder to look for
        /// factory.srec, and a later click uploads the local factory.srec.
        /// </summary>
        private void buttonFactory_Click(object sender, EventArgs e)
        {
            long length;
            string bufResult;
            string ss_FW;
            string szCommand;

            // check for factory.srec in firmware directory
            if (factory_present == -1)
            {
                // A printer name containing "Weltanex" selects that vendor's folder, and every
                // other name uses "RenreVo".
                ss_FW = szPrinterName.Contains("Weltanex") ? "Weltanex" : "RenreVo";
                szCommand = "@PJL FSDIRLIST NAME=\"a:/" + ss_FW + "/firmware/\"" + "\r\n";
                bufResult = "\x1B" + "%-12345X" + szCommand;
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                string response = GetResponse(szCommand);
                if (response.Contains("factory.srec"))
                {
                    buttonFactory.Text = "factory.srec is present";
                    buttonFactory.Enabled = false;
                    factory_present = 1;
                }
                else
                {
                    factory_present = 0;
                    // Whether factory.srec may be downloaded depends on the FWPRIMARY string saved
                    // by parseVersionInfo, compared as text: "1.2.5" passes, "1.2.3" does not.
                    if (string.Compare(version, "1.2.4") >= 0)
                    {
                        buttonFactory.Text = "download factory.srec";
                        buttonFactory.Enabled = true;
                    }
                    else
                    {
                        buttonFactory.Text = "need 1.2.4 to downoad factory.srec";
                        buttonFactory.Enabled = false;
                    }
                }
            }
            else
            {
                // Reached only when factory_present is 0 or 1, and 1 disables the button, so in
                // practice this runs after the check found no factory.srec.
                FileInfo fiFactory = new FileInfo("factory.srec");
                if (!fiFactory.Exists)
                {
                    MessageBox.Show(string.Format("{0} is not present", fiFactory.Name));
                    return;
                }

                length = fiFactory.Length;
                ss_FW = szPrinterName.Contains("Weltanex") ? "Weltanex" : "RenreVo";
                bufResult = "\x1B" + "%-12345X" +
                    "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/" + ss_FW + "/firmware/factory.srec\"" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                RawPrinterHelper.SendFileToPrinter(szPrinterName, fiFactory.Name);
                bufResult = "\x1B" + "%-12345X@PJL" + "\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);
                // No SERVICE FIRMWARE command follows, so the file is only stored on the printer.
                buttonFactory.Enabled = false;
            }
        }

        /// <summary>
        /// Sends every file in a chosen folder to the printer's "Demo Jobs" folder, each with its
        /// own FSDOWNLOAD header; nothing changes if the dialog is cancelled.
        /// </summary>
        private void buttonJobs_Click(object sender, EventArgs e)
        {
            string bufResult = ""; 
            FolderBrowserDialog folderSelected = new FolderBrowserDialog();

            if (DialogResult.OK == folderSelected.ShowDialog(this))
            {
                string[] list = Directory.GetFiles(folderSelected.SelectedPath);
                foreach (string filename in list)
                {
                    FileInfo fi = new FileInfo(filename);
                    long length = fi.Length;
                    string ss_FW = szPrinterName.Contains("Weltanex") ? "Weltanex" : "RenreVo";
                    bufResult = "\x1B" + "%-12345X" +
                        "@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"" +
                        "a:/" + ss_FW + "/Demo Jobs/" + fi.Name + "\"" + "\n";
                    RawPrinterHelper.SendStringToPrinter(szPrinterName, bufResult);

                    RawPrinterHelper.SendFileToPrinter(szPrinterName, filename);
                }
            }
        }
    }
}
