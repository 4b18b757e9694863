/*
 * Drives the updater dialog through its buttons and checks what reaches a temporary printer tree.
 * SetUp builds a fresh root holding a work folder, which becomes the current directory, plus one
 * folder per printer with its printer.cfg. It points ROGUE_PRINTERS at that root, clears the saved
 * RogueToolbox registry key and shows a new dialog. Tests rewrite a printer.cfg with Printer and
 * click Connect again so the dialog reads the new values. Any click that opens a modal window
 * needs Answer or ChooseFolder first, so that something closes the window, and AssertArrived then
 * compares the sent files byte for byte.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

namespace RogueFirmwareUpdater.Tests
{
    // The dialog as Program starts it, against the stand-in spooler (stubs/) whose
    // printers are the folders under ROGUE_PRINTERS, named as the CUPS queues.
    [TestFixture]
    public class UpdaterDialogTests
    {
        /// <summary>
        /// Config of the Rogue Trac printer; the tests derive their other printers from it with
        /// Replace.
        /// </summary>
        private const string TRAC = "DRIVER=RenreVo Rogue Trac\nMODEL=Rogue Trac\nSERIALNUMBER=RT-1\nFWPRIMARY=1.2.5\nFWSECONDARY=2.0.1\nFWBOOTLOADER=0.3.4\nLANGUAGE=ENGLISH\n";
        private string szRoot;
        private string szTrac;
        private string szSheet;
        /// <summary>
        /// Set by Answer to the text of the last MessageBox it closed.
        /// </summary>
        private string szMessage;
        /// <summary>
        /// Only the timer of the latest Answer is kept, and TearDown disposes that one.
        /// </summary>
        private Timer timer;
        private UpdaterDialog dialog;

        [SetUp]
        public void SetUp()
        {
            szRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(szRoot, "work"));
            // The tests write the .srec files here, and the dialog is expected to pick them up
            // from the current directory.
            Directory.SetCurrentDirectory(Path.Combine(szRoot, "work"));
            Environment.SetEnvironmentVariable("ROGUE_PRINTERS", szRoot);
            szTrac = Printer("RenreVo_Rogue_Trac", TRAC);
            szSheet = Printer("Weltanex_Rogue_Sheet", TRAC.Replace("Trac", "Sheet") + "OFFLINE=1\n");
            Printer("Office_Laser", "DRIVER=Generic Laser\n");
            // Passing false means no exception is thrown when the key is absent, so every test
            // starts without a saved CurrentPrinter.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\RenreVo\\RogueToolbox", false);

            dialog = new UpdaterDialog();
            dialog.Show();
        }

        [TearDown]
        public void TearDown()
        {
            if (timer != null)
            {
                timer.Dispose();
            }
            dialog.Dispose();
            // Moves out of the work folder before deleting the tree, because the process's current
            // directory lies inside it.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(szRoot, true);
        }

        // a printer of the stand-in, with its printer.cfg
        private string Printer(string szName, string szConfig)
        {
            // Calling this again for an existing name overwrites printer.cfg, which is how tests
            // change a printer's answers partway through.
            string szDir = Path.Combine(szRoot, szName);
            Directory.CreateDirectory(szDir);
            File.WriteAllText(Path.Combine(szDir, "printer.cfg"), szConfig);
            return szDir;
        }

        private Control Find(string szName)
        {
            // Looks up the name among the dialog's direct child controls only.
            return dialog.Controls[szName];
        }

        private void Click(string szName)
        {
            ((Button)Find(szName)).PerformClick();
        }

        // answer the modal dialog of the next click: choose szFolder in a FolderBrowserDialog, or OK a MessageBox
        private void Answer(string szFolder)
        {
            // A Windows Forms timer ticks on the UI thread, and it keeps ticking while the modal
            // dialog runs its own message loop inside the click. This lets the handler reach that
            // dialog even though PerformClick has not returned yet.
            timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form != dialog)
                    {
                        // Stops at the first foreign form, so each Answer handles exactly one
                        // modal window.
                        timer.Stop();
                        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                        // A form with a non-public owner field is treated as the window of a
                        // FolderBrowserDialog. Any other form is read as a MessageBox through its
                        // msgbox_text field.
                        FieldInfo fiOwner = form.GetType().GetField("owner", flags);
                        if (fiOwner != null)
                        {
                            ((FolderBrowserDialog)fiOwner.GetValue(form)).SelectedPath = szFolder;
                        }
                        else
                        {
                            szMessage = (string)form.GetType().GetField("msgbox_text", flags).GetValue(form);
                        }
                        ((Button)form.AcceptButton).PerformClick();
                        return;
                    }
                }
            };
            timer.Start();
        }

        // a folder of two files, chosen in the next FolderBrowserDialog
        private string ChooseFolder()
        {
            string szFolder = Path.Combine(szRoot, "chosen");
            Directory.CreateDirectory(szFolder);
            File.WriteAllText(Path.Combine(szFolder, "one.bin"), "1\r\n");
            // One file has a CRLF ending and the other has a space in its name, so the byte
            // comparison also shows that line endings and names with spaces survive the transfer.
            File.WriteAllText(Path.Combine(szFolder, "two words.bin"), "22");
            Answer(szFolder);
            return szFolder;
        }

        private static void AssertArrived(string szFolder, string szTarget)
        {
            foreach (string szFile in Directory.GetFiles(szFolder))
            {
                // Each source file must match the file of the same name in the target, and a
                // missing target file throws. Extra files in the target are ignored.
                CollectionAssert.AreEqual(File.ReadAllBytes(szFile), File.ReadAllBytes(Path.Combine(szTarget, Path.GetFileName(szFile))));
            }
        }

        [Test]
        public void StartListsTheRoguePrintersAndSelectsTheConnectedOne()
        {
            // The window title, including its version number, is checked exactly as the dialog
            // sets it at start.
            Assert.AreEqual("RenreVo Rogue Firmware 12.27.48", dialog.Text);
            foreach (string szButton in new string[] { "buttonConnect", "buttonUpdateFirmware", "buttonAddAudio", "buttonFactory", "buttonJobs" })
            {
                Assert.IsTrue(Find(szButton).Visible, szButton);
            }
            ComboBox combo = (ComboBox)Find("comboPrinters");
            CollectionAssert.Contains(combo.Items, "Weltanex_Rogue_Sheet");
            CollectionAssert.DoesNotContain(combo.Items, "Office_Laser");
            // Trac is chosen over Sheet, which has OFFLINE=1, and Office_Laser is left out of the
            // list.
            Assert.AreEqual("RenreVo_Rogue_Trac", combo.SelectedItem);
            Assert.AreEqual("RenreVo_Rogue_Trac", Registry.CurrentUser.OpenSubKey("SOFTWARE\\RenreVo\\RogueToolbox").GetValue("CurrentPrinter"));
        }

        [Test]
        public void ConnectShowsTheVersionsAndEnablesTheJobs()
        {
            Click("buttonConnect");
            // The five labels, joined by spaces, must repeat MODEL, SERIALNUMBER, FWPRIMARY,
            // FWSECONDARY and FWBOOTLOADER from printer.cfg in that order.
            Assert.AreEqual("Rogue Trac RT-1 1.2.5 2.0.1 0.3.4", string.Join(" ", new string[] { Find("labelModelName").Text,
                Find("labelSerialNumber").Text, Find("labelFirmware").Text, Find("labelSTM8Ver").Text, Find("labelBootloaderVer").Text }));
            Assert.IsTrue(Find("buttonUpdateFirmware").Enabled && Find("buttonAddAudio").Enabled && Find("buttonJobs").Enabled);
            Assert.IsTrue(Find("buttonFactory").Enabled && Find("buttonFactory").Visible);

            // a bootloader of 0.3.3 or older can't take factory.srec
            Printer("RenreVo_Rogue_Trac", TRAC.Replace("FWBOOTLOADER=0.3.4", "FWBOOTLOADER=0.3.3"));
            // Connect reads printer.cfg again, so the 0.3.3 bootloader now hides the factory
            // button.
            Click("buttonConnect");
            Assert.IsFalse(Find("buttonFactory").Visible);
        }

        [Test]
        public void ConnectToAPrinterThatNeverAnswersDisablesTheJobs()
        {
            // Connecting to Trac first enables the jobs, so the later assert shows that connecting
            // to the offline printer turns them off again.
            Click("buttonConnect");
            ((ComboBox)Find("comboPrinters")).SelectedItem = "Weltanex_Rogue_Sheet";
            Click("buttonConnect");
            Assert.IsFalse(Find("buttonUpdateFirmware").Enabled || Find("buttonAddAudio").Enabled || Find("buttonFactory").Enabled);
        }

        [Test]
        public void UpdateFirmwareSendsBothImagesThenServiceFirmware()
        {
            string szFirmware = Path.Combine(szTrac, "a/RenreVo/firmware");
            File.WriteAllBytes("STM8L.srec", new byte[] { 0x53, 0x31, 0x0A, 0x1B, 0x00, 0x0D, 0x0A });
            Click("buttonConnect");
            // This arms a MessageBox answer, because with STM8L.srec alone the update stops with a
            // message.
            Answer(null);
            Click("buttonUpdateFirmware");
            Assert.AreEqual("AT32UC3A.srec is not present", szMessage);
            // SERVICE FIRMWARE must not be logged when an image is missing. The read also requires
            // pjl.log to exist already at this point.
            Assert.IsFalse(File.ReadAllText(Path.Combine(szTrac, "pjl.log")).Contains("SERVICE FIRMWARE"));

            // No Answer is armed for this click, so a MessageBox here would leave the click
            // waiting.
            File.WriteAllBytes("AT32UC3A.srec", new byte[70000]);
            Click("buttonUpdateFirmware");
            AssertArrived(Directory.GetCurrentDirectory(), szFirmware);
            // The service command must come last, after both .srec files have arrived.
            StringAssert.EndsWith("@PJL SERVICE FIRMWARE\n", File.ReadAllText(Path.Combine(szTrac, "pjl.log")));
        }

        [Test]
        public void InstallAudioFilesSendsTheFolderUnderThePrintersLanguage()
        {
            Printer("RenreVo_Rogue_Trac", TRAC.Replace("ENGLISH", "FRENCH"));
            Click("buttonConnect");
            string szFolder = ChooseFolder();
            Click("buttonAddAudio");
            // The target folder is named by the LANGUAGE value of printer.cfg, here FRENCH.
            AssertArrived(szFolder, Path.Combine(szTrac, "a/RenreVo/audio/FRENCH"));
            Assert.AreEqual("Audio downloaded", Find("buttonAddAudio").Text);
        }

        [Test]
        public void FactorySrecNeedsFirmware124ThenDownloadsOnce()
        {
            Button buttonFactory = (Button)Find("buttonFactory");
            Printer("RenreVo_Rogue_Trac", TRAC.Replace("FWPRIMARY=1.2.5", "FWPRIMARY=1.2.3"));
            Click("buttonConnect");
            Click("buttonFactory");
            // Firmware 1.2.3 is below the required level, so clicking the button disables it.
            Assert.IsFalse(buttonFactory.Enabled);

            Printer("RenreVo_Rogue_Trac", TRAC.Replace("FWPRIMARY=1.2.5", "FWPRIMARY=1.2.4"));
            Click("buttonConnect");
            Click("buttonFactory");
            Assert.AreEqual("download factory.srec", buttonFactory.Text);
            // The file is written only after the button offers the download, so it is present for
            // the second click.
            File.WriteAllText("factory.srec", "S00F0000\r\n");
            Click("buttonFactory");
            AssertArrived(Directory.GetCurrentDirectory(), Path.Combine(szTrac, "a/RenreVo/firmware"));

            Click("buttonConnect");
            Click("buttonFactory");
            // After a reconnect the printer already holds factory.srec, so the button reports it
            // instead of offering it again.
            Assert.AreEqual("factory.srec is present", buttonFactory.Text);
        }

        [Test]
        public void AddDemoJobsSendsTheFolderToTheWeltanexPrinter()
        {
            // Rewriting the config without OFFLINE=1 lets the Sheet printer answer Connect.
            Printer("Weltanex_Rogue_Sheet", TRAC.Replace("Trac", "Sheet"));
            ((ComboBox)Find("comboPrinters")).SelectedItem = "Weltanex_Rogue_Sheet";
            Click("buttonConnect");
            string szFolder = ChooseFolder();
            Click("buttonJobs");
            AssertArrived(szFolder, Path.Combine(szSheet, "a/Weltanex/Demo Jobs"));
        }
    }
}
