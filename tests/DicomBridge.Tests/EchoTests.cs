using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace DicomBridge.Tests
{
    /// <summary>
    /// The Settings tab's DICOM Echo, with the calls that SendDicomEchoButton_Click makes.
    /// </summary>
    public class EchoTests
    {
        private static async Task<DicomCEchoResponse?> Echo(int nPort)
        {
            var client = DicomClientFactory.Create("127.0.0.1", nPort, false, "SYVOVIA_DCM", "STORESCP");
            DicomCEchoResponse? response = null;
            // The response is captured through the request's callback because neither
            // AddRequestAsync nor SendAsync returns it.
            await client.AddRequestAsync(new DicomCEchoRequest
            {
                OnResponseReceived = (rq, r) => response = r
            });
            await client.SendAsync();
            return response;
        }

        [Fact]
        public async Task EchoAgainstStorescpGetsSuccess()
        {
            int nPort = TestSupport.FreePort();
            using (var storescp = await TestSupport.StartStorescp(nPort, Path.Combine(Path.GetTempPath(), "echo")))
            {
                try
                {
                    var response = await Echo(nPort);
                    Assert.NotNull(response);
                    Assert.True(response.Status == DicomStatus.Success);
                }
                finally
                {
                    storescp.Kill();
                }
            }
        }

        [Fact]
        public async Task EchoThrowsWhereNothingListensOrTheAssociationIsRejected()
        {
            int nPort = TestSupport.FreePort();
            // The port came from FreePort and no server has been started on it yet, so the
            // connection itself fails.
            await Assert.ThrowsAnyAsync<Exception>(() => Echo(nPort));

            using (var storescp = await TestSupport.StartStorescp(nPort, Path.Combine(Path.GetTempPath(), "echo"), "--refuse"))
            {
                try
                {
                    // With --refuse, storescp rejects the association, and the thrown message must
                    // say so.
                    var ex = await Assert.ThrowsAnyAsync<Exception>(() => Echo(nPort));
                    Assert.Contains("rejected", ex.Message);
                }
                finally
                {
                    storescp.Kill();
                }
            }
        }
    }
}
