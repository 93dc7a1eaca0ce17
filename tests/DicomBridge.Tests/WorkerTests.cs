/*
 * Runs the Worker hosted service with fo-dicom in a generic host. storescu plays the modality, and
 * storescp, when a test starts it, plays the destination. xUnit creates a new instance for each
 * test, so each test gets its own temporary storage, receive port and host. The host is started
 * after the shared Settings.Instance is filled in. Each test sends a two-instance study, waits for
 * the log row of the expected action, and then checks the logged values and where the files ended
 * up.
 */
using FellowOakDicom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelroFen;
using Xunit;

namespace DicomBridge.Tests
{
    /// <summary>
    /// The service as Program.cs -s runs it, with storescu as the modality and storescp as the
    /// destination.
    /// </summary>
    public class WorkerTests : IAsyncLifetime
    {
        /// <summary>
        /// Field initializers run before InitializeAsync, so Settings.Instance already points at
        /// this test's storage when the worker settings below are set.
        /// </summary>
        private readonly string m_sStorage = TestSupport.UseTempStorage();
        private readonly int m_nReceivePort = TestSupport.FreePort();
        private IHost? m_Host;

        public async Task InitializeAsync()
        {
            Settings.Instance.ReceiveData = true;
            Settings.Instance.ReceivePort = m_nReceivePort;
            Settings.Instance.ReceiveTimeoutSeconds = 2;
            Settings.Instance.SyvoviaIdGroup = 0x0009;
            Settings.Instance.SyvoviaIdElement = 0x1001;
            Settings.Instance.SendData = true;
            Settings.Instance.SendAddress = "127.0.0.1";
            // Nothing listens on this port unless a test starts storescp there, which is how
            // StudyThatCannotBeSentIsKeptInFailed gets a failed send.
            Settings.Instance.SendPort = TestSupport.FreePort();
            Settings.Instance.KeepFailedDays = 7;

            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddFellowOakDicom();
            builder.Services.AddHostedService<Worker>();
            m_Host = builder.Build();
            DicomSetupBuilder.UseServiceProvider(m_Host.Services);
            await m_Host.StartAsync();
        }

        /// <summary>
        /// The host is stopped, not disposed: its provider stays set for fo-dicom, as in the
        /// service process.
        /// </summary>
        public async Task DisposeAsync()
        {
            await m_Host!.StopAsync();
        }

        /// <summary>
        /// Sends two instances of one study with storescu and waits until a row with the action
        /// is logged.
        /// </summary>
        private async Task<string> SendStudy(string sStudyUid, string sAction)
        {
            // The modality folder sits beside the storage folder in the same temporary directory,
            // outside the storage that the worker fills.
            string sSource = Path.Combine(Path.GetDirectoryName(m_sStorage)!, "modality");
            // Both instances share the study UID but have their own SOP UIDs and modalities, which
            // is why AssertRow expects "CT, MR" and a file count of 2.
            string sFirst = TestSupport.MakeInstance(sSource, sStudyUid, sStudyUid + ".1", "CT");
            string sSecond = TestSupport.MakeInstance(sSource, sStudyUid, sStudyUid + ".2", "MR");
            // The first is sent in implicit VR only, the second as storescu prefers, explicit VR.
            Assert.Equal(0, TestSupport.Run("storescu", string.Format("-xi -aec BRIDGE 127.0.0.1 {0} {1}", m_nReceivePort, sFirst)));
            Assert.Equal(0, TestSupport.Run("storescu", string.Format("-aec BRIDGE 127.0.0.1 {0} {1}", m_nReceivePort, sSecond)));

            // WaitUntil polls every 100 ms for at most 300 tries, about 30 seconds, and does not
            // fail on timeout; the assertions that follow do.
            await TestSupport.WaitUntil(() => TestSupport.ReadLog().Any(row => row.Action == sAction));
            return Path.Combine(m_sStorage, sStudyUid);
        }

        private static void AssertRow(LogData row, string sStudyUid, string sFileName, string sAction, string sState)
        {
            // These are stored values, not display values: DA 19800131 is logged as 1980-01-31,
            // and the description and Syvovia-ID come from (0008,1030) and the (0009,1001) named
            // in the settings.
            Assert.Equal(("DOE^JOHN", "1980-01-31", sStudyUid, "2024-03-05", "CT, MR", "Head scan", 2L, sFileName, "SV-1", sAction, sState),
                (row.PatientName, row.PatientDob, row.StudyUid, row.StudyDate, row.Modality, row.StudyDescription, row.FileCount, row.FileName, row.SyvoviaIds, row.Action, row.State));
        }

        [Fact]
        public async Task ReceivedStudyIsLoggedForwardedAndDeleted()
        {
            Assert.Equal(0, TestSupport.Run("echoscu", string.Format("-aec BRIDGE 127.0.0.1 {0}", m_nReceivePort)));

            string sDestination = Path.Combine(Path.GetDirectoryName(m_sStorage)!, "destination");
            // storescp takes PDUs of 4096 bytes at most, so each dataset is sent in fragments.
            using (Process storescp = await TestSupport.StartStorescp(Settings.Instance.SendPort, sDestination, "-pdu 4096"))
            {
                try
                {
                    string sStudyDir = await SendStudy("1.2.826.0.1.1", "Send");

                    var lRows = TestSupport.ReadLog();
                    // Both rows name the study folder, which is gone once the study has been sent,
                    // and the destination then holds the two instances.
                    AssertRow(lRows.Single(row => row.Action == "Receive"), "1.2.826.0.1.1", sStudyDir, "Receive", "OK");
                    AssertRow(lRows.Single(row => row.Action == "Send"), "1.2.826.0.1.1", sStudyDir, "Send", "OK");
                    Assert.False(Directory.Exists(sStudyDir));
                    Assert.Equal(2, Directory.GetFiles(sDestination).Length);
                }
                finally
                {
                    storescp.Kill();
                }
            }
        }

        [Fact]
        public async Task StudyThatCannotBeSentIsKeptInFailed()
        {
            string sStudyDir = await SendStudy("1.2.826.0.1.2", "Send");

            string sFailedDir = Path.Combine(m_sStorage, "Failed", "1.2.826.0.1.2");
            // The Send row names the folder under Failed where the two instances are kept, and the
            // study folder itself is gone.
            AssertRow(TestSupport.ReadLog().Single(row => row.Action == "Send"), "1.2.826.0.1.2", sFailedDir, "Send", "Failed");
            Assert.Equal(2, Directory.GetFiles(sFailedDir, "*.dcm").Length);
            Assert.False(Directory.Exists(sStudyDir));
        }

        [Fact]
        public async Task StudyStaysWhenSendingIsOff()
        {
            // SendData is changed after the host has started, and only a Receive row may appear,
            // even after the extra wait below.
            Settings.Instance.SendData = false;

            string sStudyDir = await SendStudy("1.2.826.0.1.3", "Receive");
            await Task.Delay(1500);

            Assert.Equal(new[] { "Receive" }, TestSupport.ReadLog().Select(row => row.Action));
            Assert.Equal(2, Directory.GetFiles(sStudyDir, "*.dcm").Length);
        }

        [Fact]
        public async Task FailedFoldersOlderThanKeepFailedDaysAreDeleted()
        {
            string sOld = Directory.CreateDirectory(Path.Combine(m_sStorage, "Failed", "old")).FullName;
            string sNew = Directory.CreateDirectory(Path.Combine(m_sStorage, "Failed", "new")).FullName;
            // With KeepFailedDays at 7, the folder eight days old is past the limit and the one
            // six days old is not.
            Directory.SetLastWriteTime(sOld, DateTime.Now.AddDays(-8));
            Directory.SetLastWriteTime(sNew, DateTime.Now.AddDays(-6));

            await TestSupport.WaitUntil(() => !Directory.Exists(sOld));

            Assert.False(Directory.Exists(sOld));
            Assert.True(Directory.Exists(sNew));
        }
    }
}
