/*
 * Runs a receive-and-forward service for DICOM studies. DicomReceiveService serves one incoming
 * association at a time. It saves each C-STORE instance under StorageDirectory/StudyInstanceUID
 * and stamps the study's arrival time in s_LastReceived. ExecuteAsync polls that dictionary once a
 * second and hands each study that has been quiet for ReceiveTimeoutSeconds to ProcessStudyAsync,
 * which logs it, sends it through SendFilesAsync when SendData is on, and then deletes its folder
 * or moves its files under Failed. The dictionary and the storage folder are the state that the
 * receiving side and the loop share.
 */
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelroFen
{
    /// <summary>
    /// The service's work: receives studies into the storage folder, logs each complete study,
    /// forwards it to the configured DICOM node and deletes failed data after KeepFailedDays.
    /// </summary>
    public class Worker : BackgroundService
    {
        /// <summary>
        /// When the newest instance of each study still being received arrived, by study UID.
        /// </summary>
        internal static ConcurrentDictionary<string, DateTime> s_LastReceived = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// The server listens only while this method runs, and the finally disposes it. Stopping
        /// the host cancels stoppingToken, so Task.Delay throws and the loop ends through that
        /// finally.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            IDicomServer? server = null;
            if (Settings.Instance.ReceiveData)
            {
                server = DicomServerFactory.Create<DicomReceiveService>(Settings.Instance.ReceivePort);
            }

            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    // A study is complete once none of its instances arrived for the timeout.
                    foreach (var study in s_LastReceived)
                    {
                        // TryRemove with the pair removes the entry only while its time still
                        // equals the one read here. If a new instance moved the time forward in
                        // between, the study waits for a later pass. With a 30-second timeout, a
                        // study last fed 31 seconds ago is processed and one fed 29 seconds ago is
                        // left.
                        if ((DateTime.Now - study.Value).TotalSeconds >= Settings.Instance.ReceiveTimeoutSeconds && s_LastReceived.TryRemove(study))
                        {
                            // Studies are awaited one after another, so a slow send delays other
                            // due studies and the next check.
                            await ProcessStudyAsync(study.Key);
                        }
                    }

                    DeleteOldFailed();
                    await Task.Delay(1000, stoppingToken);
                }
            }
            finally
            {
                server?.Dispose();
            }
        }

        /// <summary>
        /// Logs the study as received and, where sending is on, sends it: a sent study is
        /// deleted, one that failed is moved to the Failed folder.
        /// </summary>
        private static async Task ProcessStudyAsync(string sStudyUid)
        {
            // Everything below runs under one catch that swallows any exception. The study is
            // already out of s_LastReceived by then, so it is looked at again only if another of
            // its instances arrives.
            try
            {
                var cfg = Settings.Instance;
                string sStudyDir = Path.Combine(cfg.StorageDirectory, sStudyUid);
                string[] aFiles = Directory.GetFiles(sStudyDir, "*.dcm");
                // An ordinal sort fixes the send order and makes the first file, whose patient and
                // study fields are logged, the one whose name sorts lowest by character code.
                Array.Sort(aFiles, StringComparer.Ordinal);
                // Every file is parsed up front, so one unreadable file ends processing of the
                // whole study with nothing logged and its folder left in place.
                List<DicomDataset> lDatasets = aFiles.Select(sFile => DicomFile.Open(sFile).Dataset).ToList();
                // An empty study folder throws here and is handled the same way.
                DicomDataset first = lDatasets[0];

                string sPatientName = first.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty);
                DateTime? dtPatientDob = ParseDate(first.GetSingleValueOrDefault(DicomTag.PatientBirthDate, string.Empty));
                DateTime? dtStudyDate = ParseDate(first.GetSingleValueOrDefault(DicomTag.StudyDate, string.Empty));
                string sStudyDescription = first.GetSingleValueOrDefault(DicomTag.StudyDescription, string.Empty);
                // All instances are scanned, so instances with CT, CT and PT give "CT, PT".
                string sModalities = JoinValues(lDatasets, DicomTag.Modality);
                string sSyvoviaIds = string.Empty;
                // The extra ID tag is read only when its group or element is nonzero; (0000,0000)
                // leaves the field empty.
                if ((cfg.SyvoviaIdGroup != 0) || (cfg.SyvoviaIdElement != 0))
                {
                    sSyvoviaIds = JoinValues(lDatasets, new DicomTag(cfg.SyvoviaIdGroup, cfg.SyvoviaIdElement));
                }

                // The receive entry is written before any send is tried, so it exists even when
                // sending is off or fails later.
                DbLog.Log(sPatientName, dtPatientDob, sStudyUid, dtStudyDate, sModalities, sStudyDescription, aFiles.Length, sStudyDir, sSyvoviaIds, "Receive", "OK");

                if (!cfg.SendData)
                {
                    return;
                }

                bool bSent = await SendFilesAsync(aFiles);
                // This is the location recorded in the send entry: the study folder after success,
                // or the Failed copy after a failure.
                string sFileName = sStudyDir;
                if (!bSent)
                {
                    sFileName = Path.Combine(cfg.StorageDirectory, "Failed", sStudyUid);
                    Directory.CreateDirectory(sFileName);
                    foreach (string sFile in aFiles)
                    {
                        // Overwriting lets a study that fails again replace the copies an earlier
                        // failed attempt left under the same names.
                        File.Move(sFile, Path.Combine(sFileName, Path.GetFileName(sFile)), true);
                    }
                }
                // This runs on both outcomes; after a failure the files are already moved, so only
                // the emptied folder goes.
                Directory.Delete(sStudyDir, true);
                DbLog.Log(sPatientName, dtPatientDob, sStudyUid, dtStudyDate, sModalities, sStudyDescription, aFiles.Length, sFileName, sSyvoviaIds, "Send", bSent ? "OK" : "Failed");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the files in one association; true only where every file is answered Success.
        /// </summary>
        private static async Task<bool> SendFilesAsync(string[] aFiles)
        {
            var cfg = Settings.Instance;
            // The count is raised in the response callbacks, which run during SendAsync.
            int nSucceeded = 0;
            try
            {
                var client = DicomClientFactory.Create(cfg.SendAddress, cfg.SendPort, false, cfg.SendCallingAet, cfg.SendCalledAet);
                foreach (string sFile in aFiles)
                {
                    // Building the request opens and parses the file, so an unreadable file makes
                    // the whole send return false.
                    await client.AddRequestAsync(new DicomCStoreRequest(sFile)
                    {
                        OnResponseReceived = (rq, rsp) =>
                        {
                            if (rsp.Status == DicomStatus.Success)
                            {
                                nSucceeded++;
                            }
                        }
                    });
                }

                // Every queued request goes out in one association; a refused connection, a
                // rejected association or an abort throws and gives false.
                await client.SendAsync();
            }
            catch (Exception)
            {
                return false;
            }

            // Any missing or non-Success response leaves the count short. For example, 9 of 10
            // answered Success gives false, and the whole study goes to Failed.
            return nSucceeded == aFiles.Length;
        }

        /// <summary>
        /// Deletes the folders under Failed that were last written more than KeepFailedDays ago.
        /// </summary>
        private static void DeleteOldFailed()
        {
            var failed = new DirectoryInfo(Path.Combine(Settings.Instance.StorageDirectory, "Failed"));
            if (!failed.Exists)
            {
                return;
            }

            foreach (var dir in failed.GetDirectories())
            {
                // With KeepFailedDays 7, a folder last written 8 days ago is deleted and one
                // written 6 days ago is kept; 0 deletes any folder written before now.
                if (dir.LastWriteTime < DateTime.Now.AddDays(-Settings.Instance.KeepFailedDays))
                {
                    // A folder that cannot be deleted is skipped and tried again on the next pass,
                    // a second later.
                    try
                    {
                        dir.Delete(true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A DICOM date (yyyyMMdd); null where it is empty or not a date.
        /// </summary>
        private static DateTime? ParseDate(string sDate)
        {
            // Only the exact eight-digit form parses; empty, partial or separated values give
            // null.
            return DateTime.TryParseExact(sDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtDate) ? dtDate : null;
        }

        /// <summary>
        /// The distinct non-empty values of the tag over all datasets, joined with ", ".
        /// </summary>
        private static string JoinValues(List<DicomDataset> lDatasets, DicomTag tag)
        {
            // Datasets that lack the tag or hold it empty add nothing; if none has a value, the
            // result is an empty string.
            return string.Join(", ", lDatasets.Select(ds => ds.GetSingleValueOrDefault(tag, string.Empty)).Where(sValue => sValue.Length > 0).Distinct());
        }
    }

    /// <summary>
    /// One association of the receiving server: accepts every context in explicit or implicit VR
    /// little endian, answers C-ECHO and saves each C-STORE instance as
    /// StorageDirectory\StudyInstanceUID\SOPInstanceUID.dcm.
    /// </summary>
    public class DicomReceiveService : DicomService, IDicomServiceProvider, IDicomCEchoProvider, IDicomCStoreProvider
    {
        public DicomReceiveService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies)
            : base(stream, fallbackEncoding, logger, dependencies)
        {
        }

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            foreach (var context in association.PresentationContexts)
            {
                // A context that proposes neither syntax is left unaccepted and reported as
                // rejected, while the association itself is still accepted.
                context.AcceptTransferSyntaxes(DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian);
            }

            return SendAssociationAcceptAsync(association);
        }

        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            return SendAssociationReleaseResponseAsync();
        }

        /// <summary>
        /// No action is needed, since studies are tracked only through saved files and
        /// s_LastReceived.
        /// </summary>
        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
        }

        public void OnConnectionClosed(Exception? exception)
        {
        }

        public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
        {
            // Echo always answers Success and checks nothing about storage.
            return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
        }

        public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
        {
            try
            {
                // A dataset without StudyInstanceUID gives an empty UID, which puts the file
                // directly in StorageDirectory and keys the study by an empty string.
                string sStudyUid = request.Dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty);
                string sStudyDir = Path.Combine(Settings.Instance.StorageDirectory, sStudyUid);
                Directory.CreateDirectory(sStudyDir);
                await request.File.SaveAsync(Path.Combine(sStudyDir, request.SOPInstanceUID.UID + ".dcm"));
                // The time is stamped only after the save, so the loop never processes a study
                // before its newest file is on disk; each instance pushes its study's timeout
                // forward.
                Worker.s_LastReceived[sStudyUid] = DateTime.Now;

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }
            catch (Exception)
            {
                // A failed save leaves s_LastReceived untouched, so it neither starts nor extends
                // a timeout.
                return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
        }

        public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
        {
            return Task.CompletedTask;
        }
    }
}
