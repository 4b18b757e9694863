using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RogueFirmwareUpdater
{
    // RAW documents to and from a printer through the Windows print spooler
    public class RawPrinterHelper
    {
        /// <summary>
        /// Field order must match the Win32 DOC_INFO_1 structure. Ansi strings go with the A entry
        /// points.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        /// <summary>
        /// Field order and types must match Win32 PRINTER_INFO_2 exactly, or every later field is
        /// read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public UInt32 Attributes;
            public UInt32 Priority;
            public UInt32 DefaultPriority;
            public UInt32 StartTime;
            public UInt32 UntilTime;
            public UInt32 Status;
            public UInt32 cJobs;
            public UInt32 AveragePPM;
        }

        private const UInt32 PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x400;

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "GetPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool GetPrinter(IntPtr hPrinter, UInt32 dwLevel, IntPtr pPrinter, UInt32 cbBuf, out UInt32 pcbNeeded);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, Byte[] pBytes, Int32 dwCount, out Int32 dwWritten);

        [DllImport("winspool.Drv", EntryPoint = "ReadPrinter", SetLastError = true)]
        private static extern bool ReadPrinter(IntPtr hPrinter, Byte[] pBuf, Int32 cbBuf, out UInt32 pNoBytesRead);

        // level 2 info; 0 on success, else the Win32 error
        public static int GetPrinter(string printerName, out PRINTER_INFO_2 pinf, out UInt32 cbNeeded)
        {
            IntPtr hPrinter;
            pinf = new PRINTER_INFO_2();
            cbNeeded = 0;
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                return Marshal.GetLastWin32Error();
            }

            int error = 0;
            // The sizing call: with no buffer it fails and only sets cbNeeded. If it fails for
            // another reason, cbNeeded may stay 0 and the next call's error is returned.
            GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out cbNeeded);
            IntPtr pPrinter = Marshal.AllocHGlobal((int)cbNeeded);
            if (GetPrinter(hPrinter, 2, pPrinter, cbNeeded, out cbNeeded))
            {
                // PtrToStructure copies the strings into managed ones, so pinf's strings outlive
                // the buffer freed below.
                pinf = (PRINTER_INFO_2)Marshal.PtrToStructure(pPrinter, typeof(PRINTER_INFO_2));
            }
            else
            {
                error = Marshal.GetLastWin32Error();
            }
            Marshal.FreeHGlobal(pPrinter);
            ClosePrinter(hPrinter);
            return error;
        }

        // online: not set to work offline
        public static bool HasConnection(string printerName)
        {
            PRINTER_INFO_2 pinf;
            UInt32 cbNeeded;
            // pinf is read only after a 0 result; any error counts as no connection.
            return 0 == GetPrinter(printerName, out pinf, out cbNeeded) && (pinf.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) == 0;
        }

        // one RAW document
        public static bool SendBytesToPrinter(string szPrinterName, Byte[] bytes)
        {
            IntPtr hPrinter;
            Int32 dwWritten;
            bool bSuccess = false;
            DOCINFOA di = new DOCINFOA();
            di.pDocName = "RogueFirmwareUpdater";
            // RAW passes the bytes to the printer without driver rendering. A null pOutputFile
            // spools to the printer, not to a file.
            di.pDataType = "RAW";

            if (OpenPrinter(szPrinterName, out hPrinter, IntPtr.Zero))
            {
                // Level 1 matches DOCINFOA.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        bSuccess = WritePrinter(hPrinter, bytes, bytes.Length, out dwWritten);
                        // The page and the document are ended even when the write fails, so the
                        // job is closed.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return bSuccess;
        }

        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            // Encoding.Default is the system code page on .NET Framework; characters it lacks are
            // replaced.
            return SendBytesToPrinter(szPrinterName, Encoding.Default.GetBytes(szString));
        }

        public static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // The whole file goes in memory and is sent as one document.
            return SendBytesToPrinter(szPrinterName, File.ReadAllBytes(szFileName));
        }

        // the printer's answer; 0 on success, else the Win32 error
        public static int ReadFromPrinter(string printerName, Byte[] buf, int size, out UInt32 dwCount)
        {
            IntPtr hPrinter;
            dwCount = 0;
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                return Marshal.GetLastWin32Error();
            }

            // Reads at most size bytes, which must not exceed buf.Length. dwCount gives how many
            // arrived.
            int error = ReadPrinter(hPrinter, buf, size, out dwCount) ? 0 : Marshal.GetLastWin32Error();
            ClosePrinter(hPrinter);
            return error;
        }
    }
}
