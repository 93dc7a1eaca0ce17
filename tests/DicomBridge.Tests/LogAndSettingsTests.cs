/*
 * Tests the settings file round trip and the log database behind the Settings and Log tabs. One
 * test saves every public field of WelroFenSettings with a non-default value to a fresh temporary
 * file and loads it back. The log tests write rows through DbLog.Log into the storage that
 * UseTempStorage selects, then read them back newest first with ReadLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelroFen;
using Xunit;

namespace DicomBridge.Tests
{
    /// <summary>
    /// The rules that the Settings and Log tabs rest on: the settings file and log.db.
    /// </summary>
    public class LogAndSettingsTests
    {
        [Fact]
        public void SavedSettingsAreLoadedWithEveryField()
        {
            string sFile = Path.Combine(Directory.CreateTempSubdirectory("dicombridge").FullName, "app.settings.json");
            var saved = WelroFenSettings.Load(sFile);
            saved.StorageDirectory = "/data/dcm";
            saved.ReceiveData = false;
            saved.ReceivePort = 11112;
            saved.ReceiveTimeoutSeconds = 45;
            saved.SyvoviaIdGroup = 0x0009;
            saved.SyvoviaIdElement = 0x1001;
            saved.SendData = true;
            saved.SendAddress = "pacs";
            saved.SendPort = 11113;
            saved.SendCallingAet = "BRIDGE";
            saved.SendCalledAet = "PACS";
            saved.KeepFailedDays = 3;
            Assert.True(saved.Save());

            var loaded = WelroFenSettings.Load(sFile);

            var defaults = new WelroFenSettings();
            // Each public field must round-trip and must also differ from its default, so a field
            // this test does not set to a non-default value fails the second assertion.
            foreach (var field in typeof(WelroFenSettings).GetFields())
            {
                Assert.Equal(field.GetValue(saved), field.GetValue(loaded));
                Assert.NotEqual(field.GetValue(defaults), field.GetValue(loaded));
            }
        }

        [Fact]
        public async Task LoggedRowsAreReadBackNewestFirstWithDisplayValues()
        {
            TestSupport.UseTempStorage();
            DbLog.Log("DOE^JOHN^^", new DateTime(1980, 1, 31), "1.2.3", new DateTime(2024, 3, 5), "CT", "Head", 2, "/storage/1.2.3", "SV-1", "Receive", "OK");
            // Timestamps are kept to the second.
            await Task.Delay(1100);
            // This row is logged more than a second after the first, so ordering by timestamp
            // descending puts it first, as the next assertion expects.
            DbLog.Log("ROE^JANE", null, "1.2.4", null, "MR", "Knee", 1, "/storage/1.2.4", "", "Send", "Failed");

            var lRows = TestSupport.ReadLog();

            Assert.Equal(new[] { "1.2.4", "1.2.3" }, lRows.Select(row => row.StudyUid));
            // The stored name DOE^JOHN^^ is displayed as "DOE, JOHN". Dates are displayed in the
            // current culture's short date format, so the expected values are built the same way.
            Assert.Equal(("DOE, JOHN", new DateTime(1980, 1, 31).ToShortDateString(), new DateTime(2024, 3, 5).ToShortDateString(), 2L, "SV-1"),
                (lRows[1].PatientNameDisplay, lRows[1].PatientDobDisplay, lRows[1].StudyDateDisplay, lRows[1].FileCount, lRows[1].SyvoviaIds));
            // The newer row passed null for both dates, and these display as empty strings.
            Assert.Equal((string.Empty, string.Empty), (lRows[0].PatientDobDisplay, lRows[0].StudyDateDisplay));
        }

        [Fact]
        public void LogKeepsTheNewest500Rows()
        {
            TestSupport.UseTempStorage();
            // Rows with UIDs 1 to 501 are written, one more than the log keeps, and the first one
            // logged must be the one dropped.
            for (int nRow = 1; nRow <= 501; nRow++)
            {
                DbLog.Log("DOE^JOHN", null, nRow.ToString(), null, "CT", string.Empty, 1, string.Empty, string.Empty, "Receive", "OK");
            }

            var lRows = TestSupport.ReadLog();

            Assert.Equal(500, lRows.Count);
            Assert.DoesNotContain(lRows, row => row.StudyUid == "1");
            Assert.Contains(lRows, row => row.StudyUid == "501");
        }
    }
}
