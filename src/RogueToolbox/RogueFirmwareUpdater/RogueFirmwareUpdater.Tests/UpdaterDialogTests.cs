using System;
using System.IO;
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
        private const string TRAC = "DRIVER=RenreVo Rogue Trac\nMODEL=Rogue Trac\nSERIALNUMBER=RT-1\nFWPRIMARY=1.2.5\nFWSECONDARY=2.0.1\nFWBOOTLOADER=0.3.4\nLANGUAGE=ENGLISH\n";
        private string szRoot;
        private UpdaterDialog dialog;

        [SetUp]
        public void SetUp()
        {
            szRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(szRoot, "work"));
            Directory.SetCurrentDirectory(Path.Combine(szRoot, "work"));
            Environment.SetEnvironmentVariable("ROGUE_PRINTERS", szRoot);
            Printer("RenreVo_Rogue_Trac", TRAC);
            Printer("Weltanex_Rogue_Sheet", TRAC.Replace("Trac", "Sheet") + "OFFLINE=1\n");
            Printer("Office_Laser", "DRIVER=Generic Laser\n");
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\RenreVo\\RogueToolbox", false);

            dialog = new UpdaterDialog();
            dialog.Show();
        }

        [TearDown]
        public void TearDown()
        {
            dialog.Dispose();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(szRoot, true);
        }

        // a printer of the stand-in, with its printer.cfg
        private string Printer(string szName, string szConfig)
        {
            string szDir = Path.Combine(szRoot, szName);
            Directory.CreateDirectory(szDir);
            File.WriteAllText(Path.Combine(szDir, "printer.cfg"), szConfig);
            return szDir;
        }

        private Control Find(string szName)
        {
            return dialog.Controls[szName];
        }

        [Test]
        public void StartListsTheRoguePrintersAndSelectsTheConnectedOne()
        {
            Assert.AreEqual("RenreVo Rogue Firmware 12.27.48", dialog.Text);
            foreach (string szButton in new string[] { "buttonConnect", "buttonUpdateFirmware", "buttonAddAudio", "buttonFactory", "buttonJobs" })
            {
                Assert.IsTrue(Find(szButton).Visible, szButton);
            }
            ComboBox combo = (ComboBox)Find("comboPrinters");
            CollectionAssert.Contains(combo.Items, "Weltanex_Rogue_Sheet");
            CollectionAssert.DoesNotContain(combo.Items, "Office_Laser");
            Assert.AreEqual("RenreVo_Rogue_Trac", combo.SelectedItem);
            Assert.AreEqual("RenreVo_Rogue_Trac", Registry.CurrentUser.OpenSubKey("SOFTWARE\\RenreVo\\RogueToolbox").GetValue("CurrentPrinter"));
        }
    }
}
