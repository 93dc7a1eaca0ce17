using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using WelroFen;
using Xunit;

// The tests share Settings.Instance and Worker's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DicomBridge.Tests
{
    /// <summary>
    /// A temporary storage folder for Settings.Instance, the log as LogTab reads it, and dcmtk's
    /// tools as DICOM peers.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Points the settings file and StorageDirectory at a new temporary folder.
        /// </summary>
        internal static string UseTempStorage()
        {
            string sDir = Directory.CreateTempSubdirectory("dicombridge").FullName;
            WelroFenSettings.Load(Path.Combine(sDir, "test.settings.json"));
            Settings.Instance.StorageDirectory = Path.Combine(sDir, "storage");
            return Settings.Instance.StorageDirectory;
        }

        /// <summary>
        /// The rows as LogTab.LoadLog reads them: its query, one LogData a row.
        /// </summary>
        internal static List<LogData> ReadLog()
        {
            var lRows = new List<LogData>();
            lock (DbLog.s_DbLock)
            {
                using (var conn = DbLog.GetConnection())
                {
                    var command = new SQLiteCommand("select * from log order by timestamp desc", conn);
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        lRows.Add(new LogData(ref reader));
                    }
                }
            }
            return lRows;
        }

        internal static async Task WaitUntil(Func<bool> condition)
        {
            for (int nTry = 0; (nTry < 300) && !condition(); nTry++)
            {
                await Task.Delay(100);
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        internal static int Run(string sTool, string sArguments)
        {
            using (var process = Process.Start(sTool, sArguments))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts dcmtk's storescp on the port and waits until it listens.
        /// </summary>
        internal static async Task<Process> StartStorescp(int nPort, string sOutputDir, string sOptions = "")
        {
            Directory.CreateDirectory(sOutputDir);
            var process = Process.Start("storescp", string.Format("{0} -od {1} {2}", sOptions, sOutputDir, nPort));
            await WaitUntil(() =>
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", nPort))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return process;
        }

        /// <summary>
        /// Writes one instance with dump2dcm: a sequence before the values read, the Syvovia-ID in
        /// (0009,1001) and 20000 bytes of pixel data, more than one PDU holds.
        /// </summary>
        internal static string MakeInstance(string sDir, string sStudyUid, string sSopUid, string sModality)
        {
            Directory.CreateDirectory(sDir);
            string sPixels = Path.Combine(sDir, "pixels.raw");
            File.WriteAllBytes(sPixels, new byte[20000]);
            string sDump = Path.Combine(sDir, sSopUid + ".dump");
            File.WriteAllLines(sDump, new[]
            {
                "(0008,0016) UI =SecondaryCaptureImageStorage",
                "(0008,0018) UI [" + sSopUid + "]",
                "(0008,0020) DA [20240305]",
                "(0008,0060) CS [" + sModality + "]",
                "(0008,0082) SQ (Sequence)",
                "(fffe,e000) na (Item)",
                "(0008,0100) SH [CODE]",
                "(fffe,e00d) na (ItemDelimitationItem)",
                "(fffe,e0dd) na (SequenceDelimitationItem)",
                "(0008,1030) LO [Head scan]",
                "(0009,0010) LO [SYVOVIA]",
                "(0009,1001) LO [SV-1]",
                "(0010,0010) PN [DOE^JOHN]",
                "(0010,0030) DA [19800131]",
                "(0020,000d) UI [" + sStudyUid + "]",
                "(7fe0,0010) OB =" + sPixels,
            });
            string sFile = Path.Combine(sDir, sSopUid + ".dcm");
            Assert.Equal(0, Run("dump2dcm", string.Format("{0} {1}", sDump, sFile)));
            return sFile;
        }
    }
}
