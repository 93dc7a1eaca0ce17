// Stand-in for fo-dicom 5 (namespace FellowOakDicom.Network.Client), which the package registry
// does not serve: only the members that DicomBridge calls, written for this project. TLS is not
// supported.
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FellowOakDicom.Network.Client
{
    public static class DicomClientFactory
    {
        /// <summary>
        /// useTls is ignored in this stub and the connection is always plain TCP; in fo-dicom, true
        /// makes the client connect over TLS.
        /// </summary>
        public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe)
        {
            return DicomSetupBuilder.Provider.GetRequiredService<DicomClientFactoryService>().Create(host, port, callingAe, calledAe);
        }
    }

    internal sealed class DicomClientFactoryService
    {
        internal IDicomClient Create(string sHost, int nPort, string sCallingAe, string sCalledAe)
        {
            return new DicomClient(sHost, nPort, sCallingAe, sCalledAe);
        }
    }

    public interface IDicomClient
    {
        Task AddRequestAsync(DicomRequest dicomRequest);

        Task SendAsync(CancellationToken cancellationToken = default);
    }

    internal sealed class DicomClient : IDicomClient
    {
        private readonly string m_sHost;
        private readonly int m_nPort;
        private readonly string m_sCallingAe;
        private readonly string m_sCalledAe;
        private readonly List<DicomRequest> m_Requests = new List<DicomRequest>();

        internal DicomClient(string sHost, int nPort, string sCallingAe, string sCalledAe)
        {
            m_sHost = sHost;
            m_nPort = nPort;
            m_sCallingAe = sCallingAe;
            m_sCalledAe = sCalledAe;
        }

        public Task AddRequestAsync(DicomRequest dicomRequest)
        {
            m_Requests.Add(dicomRequest);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends all requests in one association, one presentation context per SOP class and
        /// transfer syntax. A request whose context is not accepted gets no response; a refused
        /// connection, a rejected association or an abort throws.
        /// </summary>
        public async Task SendAsync(CancellationToken cancellationToken = default)
        {
            var association = new DicomAssociation { m_sCallingAe = m_sCallingAe, m_sCalledAe = m_sCalledAe };
            var contexts = new Dictionary<DicomRequest, DicomPresentationContext>();
            foreach (var request in m_Requests)
            {
                string sTransferSyntax = (request as DicomCStoreRequest)?.File.m_sTransferSyntaxUid ?? DicomTransferSyntax.ImplicitVRLittleEndian.m_sUid;
                var context = association.m_Contexts.FirstOrDefault(pc => (pc.m_sAbstractSyntax == request.m_sSopClassUid) && (pc.m_TransferSyntaxes[0] == sTransferSyntax));
                if (context == null)
                {
                    context = new DicomPresentationContext { m_nId = (byte)(2 * association.m_Contexts.Count + 1), m_sAbstractSyntax = request.m_sSopClassUid };
                    context.m_TransferSyntaxes.Add(sTransferSyntax);
                    association.m_Contexts.Add(context);
                }
                contexts[request] = context;
            }

            using var client = new TcpClient();
            // The cancellation token reaches only the connect in this stub; fo-dicom also honours
            // it while the association and its requests run.
            await client.ConnectAsync(m_sHost, m_nPort, cancellationToken);
            var link = new UpperLayer(client.GetStream());

            await link.WritePduAsync(0x01, UpperLayer.EncodeAssociate(0x01, association));
            var (nType, aBody) = await link.ReadPduAsync();
            if (nType == 0x03)
            {
                throw new Exception(string.Format("Association rejected (result {0}, source {1}, reason {2}).", aBody[1], aBody[2], aBody[3]));
            }
            if (nType != 0x02)
            {
                throw new Exception("Association aborted.");
            }

            var accepted = UpperLayer.DecodeAssociate(aBody);
            link.m_nPeerMaxPdu = accepted.m_nMaxPdu;

            ushort nMessageId = 0;
            foreach (var request in m_Requests)
            {
                byte nContextId = contexts[request].m_nId;
                if (!accepted.m_Contexts.Any(pc => (pc.m_nId == nContextId) && (pc.m_nResult == 0)))
                {
                    continue;
                }

                request.m_nMessageId = ++nMessageId;
                await link.SendMessageAsync(nContextId, UpperLayer.EncodeCommand(request, null), (request as DicomCStoreRequest)?.File.m_aDataset);
                do
                {
                    (nType, aBody) = await link.ReadPduAsync();
                    if (nType != 0x04)
                    {
                        throw new Exception("Association aborted.");
                    }
                }
                while (!link.AddPData(aBody));

                request.PostResponse(new DicomStatus(link.m_Command!.GetUShort(0x00000900)));
            }

            await link.WritePduAsync(0x05, new byte[4]);
            await link.ReadPduAsync();
        }
    }
}
