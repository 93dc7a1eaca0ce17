// Stand-in for fo-dicom 5 (namespace FellowOakDicom.Network), which the package registry does not
// serve: only the members that DicomBridge calls, written for this project. It runs the DICOM upper
// layer over TCP (PS3.8) with C-ECHO and C-STORE (PS3.7), on the server side and, through
// UpperLayer, for the client in Client.cs.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FellowOakDicom.Network
{
    public abstract class DicomRequest
    {
        internal ushort m_nCommandField;
        internal ushort m_nMessageId;
        internal string m_sSopClassUid = string.Empty;
        internal string m_sSopInstanceUid = string.Empty;

        public DicomDataset Dataset { get; internal set; } = new DicomDataset();

        /// <summary>
        /// Hands a response with this status to the request's OnResponseReceived.
        /// </summary>
        internal abstract void PostResponse(DicomStatus status);
    }

    public abstract class DicomResponse
    {
        internal readonly DicomRequest m_Request;

        internal DicomResponse(DicomRequest request, DicomStatus status)
        {
            m_Request = request;
            Status = status;
        }

        public DicomDataset Dataset { get; } = new DicomDataset();

        public DicomStatus Status { get; }
    }

    public sealed class DicomCEchoRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCEchoRequest request, DicomCEchoResponse response);

        public ResponseDelegate? OnResponseReceived;

        public DicomCEchoRequest()
        {
            m_nCommandField = 0x0030;
            m_sSopClassUid = "1.2.840.10008.1.1";
        }

        internal override void PostResponse(DicomStatus status)
        {
            OnResponseReceived?.Invoke(this, new DicomCEchoResponse(this, status));
        }
    }

    public sealed class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomRequest request, DicomStatus status) : base(request, status)
        {
        }
    }

    public sealed class DicomCStoreRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        public ResponseDelegate? OnResponseReceived;

        public DicomCStoreRequest(string fileName) : this(DicomFile.Open(fileName))
        {
        }

        internal DicomCStoreRequest(DicomFile file)
        {
            m_nCommandField = 0x0001;
            m_sSopClassUid = file.m_sSopClassUid;
            m_sSopInstanceUid = file.m_sSopInstanceUid;
            File = file;
            Dataset = file.Dataset;
            SOPInstanceUID = new DicomUID(file.m_sSopInstanceUid);
        }

        public DicomFile File { get; }

        public DicomUID SOPInstanceUID { get; }

        internal override void PostResponse(DicomStatus status)
        {
            OnResponseReceived?.Invoke(this, new DicomCStoreResponse(this, status));
        }
    }

    public sealed class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(request, status)
        {
        }
    }

    /// <summary>
    /// Only Success and ProcessingFailure exist in this stub, and a status carries just its code;
    /// fo-dicom defines many statuses, each with a state and a description.
    /// </summary>
    public class DicomStatus
    {
        internal readonly ushort m_nCode;

        internal DicomStatus(ushort nCode)
        {
            m_nCode = nCode;
        }

        public static readonly DicomStatus Success = new DicomStatus(0x0000);
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110);

        public static bool operator ==(DicomStatus? a, DicomStatus? b) => a?.m_nCode == b?.m_nCode;

        public static bool operator !=(DicomStatus? a, DicomStatus? b) => !(a == b);

        public override bool Equals(object? obj) => (obj is DicomStatus other) && (other.m_nCode == m_nCode);

        public override int GetHashCode() => m_nCode;
    }

    /// <summary>
    /// The source field of an A-ABORT (PS3.8 9.3.8).
    /// </summary>
    public enum DicomAbortSource
    {
        ServiceUser = 0,
        ServiceProvider = 2
    }

    /// <summary>
    /// The reason field of an A-ABORT from the service provider (PS3.8 9.3.8).
    /// </summary>
    public enum DicomAbortReason
    {
        NotSpecified = 0,
        UnrecognizedPdu = 1,
        UnexpectedPdu = 2,
        UnrecognizedPduParameter = 4,
        UnexpectedPduParameter = 5,
        InvalidPduParameter = 6
    }

    /// <summary>
    /// This stub declares no members; fo-dicom's interface exposes the underlying stream and the
    /// local and remote endpoints.
    /// </summary>
    public interface INetworkStream : IDisposable
    {
    }

    internal sealed class TcpNetworkStream : INetworkStream
    {
        internal readonly TcpClient m_Client;

        internal TcpNetworkStream(TcpClient client)
        {
            m_Client = client;
        }

        public void Dispose()
        {
            m_Client.Dispose();
        }
    }

    /// <summary>
    /// This is an empty class in this stub; fo-dicom's carries the services that a DicomService
    /// uses, such as its logger factory and network manager.
    /// </summary>
    public class DicomServiceDependencies
    {
    }

    public sealed class DicomAssociation
    {
        internal string m_sCallingAe = string.Empty;
        internal string m_sCalledAe = string.Empty;

        /// <summary>
        /// The largest PDU that the peer takes; 0 is no limit.
        /// </summary>
        internal uint m_nMaxPdu;
        internal readonly List<DicomPresentationContext> m_Contexts = new List<DicomPresentationContext>();

        public IEnumerable<DicomPresentationContext> PresentationContexts => m_Contexts;
    }

    public class DicomPresentationContext
    {
        internal byte m_nId;

        /// <summary>
        /// 0 acceptance, 1 user rejection, 4 transfer syntaxes not supported (PS3.8 9.3.3.2).
        /// </summary>
        internal byte m_nResult = 1;
        internal string m_sAbstractSyntax = string.Empty;
        internal readonly List<string> m_TransferSyntaxes = new List<string>();
        internal string m_sAcceptedTransferSyntax = string.Empty;

        /// <summary>
        /// This stub picks the first proposed syntax found among the arguments, so the proposer's
        /// order decides. fo-dicom goes through the arguments in order and takes the first one
        /// proposed, so the acceptor's order decides.
        /// </summary>
        public bool AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
        {
            string? sAccepted = m_TransferSyntaxes.FirstOrDefault(sProposed => acceptedTransferSyntaxes.Any(ts => ts.m_sUid == sProposed));
            m_sAcceptedTransferSyntax = sAccepted ?? string.Empty;
            m_nResult = (byte)(sAccepted != null ? 0 : 4);
            return sAccepted != null;
        }
    }

    public interface IDicomService
    {
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);

        void OnConnectionClosed(Exception? exception);
    }

    public interface IDicomServiceProvider : IDicomService
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);

        Task OnReceiveAssociationReleaseRequestAsync();
    }

    public interface IDicomCEchoProvider
    {
        Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request);
    }

    public interface IDicomCStoreProvider
    {
        Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);

        Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
    }

    /// <summary>
    /// The server side of one association: the derived class answers the association, C-ECHO,
    /// C-STORE and the release through the provider interfaces that it implements.
    /// </summary>
    public abstract class DicomService
    {
        private readonly INetworkStream m_Stream;
        private readonly UpperLayer m_Link;
        private DicomAssociation m_Association = new DicomAssociation();

        /// <summary>
        /// fallbackEncoding, logger and dependencies are dropped here, and the stream must be the
        /// TcpNetworkStream that DicomServer passes; fo-dicom keeps them for decoding text and for
        /// logging.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies)
        {
            m_Stream = stream;
            m_Link = new UpperLayer(((TcpNetworkStream)stream).m_Client.GetStream());
        }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            return m_Link.WritePduAsync(0x02, UpperLayer.EncodeAssociate(0x02, association));
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            return m_Link.WritePduAsync(0x06, new byte[4]);
        }

        /// <summary>
        /// Serves the connection until release, abort or its end, then closes it.
        /// </summary>
        internal async Task RunAsync()
        {
            Exception? exception = null;
            var provider = (IDicomServiceProvider)this;
            try
            {
                var (nType, aBody) = await m_Link.ReadPduAsync();
                if (nType == 0x01)
                {
                    m_Association = UpperLayer.DecodeAssociate(aBody);
                    m_Link.m_nPeerMaxPdu = m_Association.m_nMaxPdu;
                    await provider.OnReceiveAssociationRequestAsync(m_Association);

                    while (true)
                    {
                        (nType, aBody) = await m_Link.ReadPduAsync();
                        if ((nType == 0x04) && m_Link.AddPData(aBody))
                        {
                            await AnswerAsync();
                        }
                        else if (nType == 0x05)
                        {
                            await provider.OnReceiveAssociationReleaseRequestAsync();
                            break;
                        }
                        else if (nType == 0x07)
                        {
                            provider.OnReceiveAbort((DicomAbortSource)aBody[2], (DicomAbortReason)aBody[3]);
                            break;
                        }
                        else if (nType != 0x04)
                        {
                            await m_Link.WritePduAsync(0x07, new byte[] { 0, 0, (byte)DicomAbortSource.ServiceProvider, (byte)DicomAbortReason.UnexpectedPdu });
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            m_Stream.Dispose();
            provider.OnConnectionClosed(exception);
        }

        /// <summary>
        /// Hands the request just assembled to its provider and sends the response.
        /// </summary>
        private async Task AnswerAsync()
        {
            DicomDataset command = m_Link.m_Command!;
            ushort nCommandField = command.GetUShort(0x00000100);
            DicomResponse response;

            if ((nCommandField == 0x0030) && (this is IDicomCEchoProvider echoProvider))
            {
                var request = new DicomCEchoRequest { m_nMessageId = command.GetUShort(0x00000110) };
                response = await echoProvider.OnCEchoRequestAsync(request);
            }
            else if ((nCommandField == 0x0001) && (this is IDicomCStoreProvider storeProvider))
            {
                var context = m_Association.m_Contexts.First(pc => pc.m_nId == m_Link.m_nContextId);
                var file = new DicomFile(command.GetString(0x00000002), command.GetString(0x00001000), context.m_sAcceptedTransferSyntax, m_Link.m_aDataset ?? Array.Empty<byte>());
                var request = new DicomCStoreRequest(file) { m_nMessageId = command.GetUShort(0x00000110) };
                try
                {
                    response = await storeProvider.OnCStoreRequestAsync(request);
                }
                catch (Exception ex)
                {
                    // The dataset is held in memory, so there is no temporary file to name.
                    await storeProvider.OnCStoreRequestExceptionAsync(string.Empty, ex);
                    response = new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }
            }
            else
            {
                throw new Exception(string.Format("DIMSE command 0x{0:X4} is not supported.", nCommandField));
            }

            await m_Link.SendMessageAsync(m_Link.m_nContextId, UpperLayer.EncodeCommand(response.m_Request, response.Status), null);
        }
    }

    /// <summary>
    /// This stub declares no members; fo-dicom's server interface also exposes its port, its
    /// listening state, any listening exception and a Stop method.
    /// </summary>
    public interface IDicomServer : IDisposable
    {
    }

    public static class DicomServerFactory
    {
        public static IDicomServer Create<T>(int port) where T : DicomService, IDicomServiceProvider
        {
            return DicomSetupBuilder.Provider.GetRequiredService<DicomServerFactoryService>().Create<T>(port);
        }
    }

    internal sealed class DicomServerFactoryService
    {
        private readonly ILoggerFactory m_LoggerFactory;

        public DicomServerFactoryService(IServiceProvider provider)
        {
            m_LoggerFactory = provider.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance;
        }

        internal IDicomServer Create<T>(int nPort) where T : DicomService, IDicomServiceProvider
        {
            return new DicomServer<T>(nPort, m_LoggerFactory.CreateLogger<T>());
        }
    }

    /// <summary>
    /// Listens on the port of every address; each connection is served by a new T.
    /// </summary>
    internal sealed class DicomServer<T> : IDicomServer where T : DicomService, IDicomServiceProvider
    {
        private readonly TcpListener m_Listener;
        private readonly ILogger m_Logger;

        internal DicomServer(int nPort, ILogger logger)
        {
            m_Logger = logger;
            m_Listener = TcpListener.Create(nPort);
            m_Listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await m_Listener.AcceptTcpClientAsync();
                    var service = (T)Activator.CreateInstance(typeof(T), new TcpNetworkStream(client), Encoding.ASCII, m_Logger, new DicomServiceDependencies())!;
                    _ = service.RunAsync();
                }
            }
            catch (Exception)
            {
                // Accepting ends when Dispose stops the listener.
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }
    }

    /// <summary>
    /// The PDUs of one connection (PS3.8 9.3), for both sides: associate, P-DATA-TF fragments
    /// assembled into DIMSE messages and split to the peer's maximum PDU length.
    /// </summary>
    internal sealed class UpperLayer
    {
        /// <summary>
        /// The largest PDU that this side announces.
        /// </summary>
        internal const uint MaxPdu = 16384;

        private readonly Stream m_Stream;
        private MemoryStream m_CommandBytes = new MemoryStream();
        private MemoryStream m_DatasetBytes = new MemoryStream();
        private DicomDataset? m_PendingCommand;
        private bool m_bDatasetDone;

        internal uint m_nPeerMaxPdu;

        /// <summary>
        /// The last message assembled by AddPData: its context, command set and dataset, if any.
        /// </summary>
        internal byte m_nContextId;
        internal DicomDataset? m_Command;
        internal byte[]? m_aDataset;

        internal UpperLayer(Stream stream)
        {
            m_Stream = stream;
        }

        internal async Task<(byte nType, byte[] aBody)> ReadPduAsync()
        {
            byte[] aHeader = new byte[6];
            await m_Stream.ReadExactlyAsync(aHeader);
            byte[] aBody = new byte[BinaryPrimitives.ReadUInt32BigEndian(aHeader.AsSpan(2))];
            await m_Stream.ReadExactlyAsync(aBody);
            return (aHeader[0], aBody);
        }

        internal async Task WritePduAsync(byte nType, byte[] aBody)
        {
            byte[] aPdu = new byte[6 + aBody.Length];
            aPdu[0] = nType;
            BinaryPrimitives.WriteUInt32BigEndian(aPdu.AsSpan(2), (uint)aBody.Length);
            aBody.CopyTo(aPdu, 6);
            await m_Stream.WriteAsync(aPdu);
        }

        /// <summary>
        /// Takes the PDVs of a P-DATA-TF; true once a command set, and the dataset that it
        /// announces, are complete.
        /// </summary>
        internal bool AddPData(byte[] aBody)
        {
            for (int nPos = 0; nPos + 6 <= aBody.Length;)
            {
                int nLength = (int)BinaryPrimitives.ReadUInt32BigEndian(aBody.AsSpan(nPos));
                byte nHeader = aBody[nPos + 5];
                m_nContextId = aBody[nPos + 4];
                ((nHeader & 1) != 0 ? m_CommandBytes : m_DatasetBytes).Write(aBody, nPos + 6, nLength - 2);
                if (nHeader == 3)
                {
                    m_PendingCommand = new DicomDataset();
                    m_PendingCommand.Read(m_CommandBytes.ToArray(), 0, (int)m_CommandBytes.Length, false, true);
                }
                m_bDatasetDone |= nHeader == 2;
                nPos += 4 + nLength;
            }

            // A data set type of 0101 says that no dataset follows the command.
            bool bHasDataset = (m_PendingCommand != null) && (m_PendingCommand.GetUShort(0x00000800) != 0x0101);
            if ((m_PendingCommand == null) || (bHasDataset && !m_bDatasetDone))
            {
                return false;
            }

            m_Command = m_PendingCommand;
            m_PendingCommand = null;
            m_aDataset = bHasDataset ? m_DatasetBytes.ToArray() : null;
            m_CommandBytes = new MemoryStream();
            m_DatasetBytes = new MemoryStream();
            m_bDatasetDone = false;
            return true;
        }

        /// <summary>
        /// Sends a command set and its dataset, each in PDVs no larger than the peer takes.
        /// </summary>
        internal async Task SendMessageAsync(byte nContextId, byte[] aCommand, byte[]? aDataset)
        {
            await SendPdvsAsync(nContextId, aCommand, 1);
            if (aDataset != null)
            {
                await SendPdvsAsync(nContextId, aDataset, 0);
            }
        }

        private async Task SendPdvsAsync(byte nContextId, byte[] aData, byte nCommandBit)
        {
            // A PDV takes 6 bytes besides its data: its length, context ID and control header.
            int nMaxData = (int)(m_nPeerMaxPdu == 0 ? MaxPdu : m_nPeerMaxPdu) - 6;
            int nPos = 0;
            do
            {
                int nCount = Math.Min(nMaxData, aData.Length - nPos);
                bool bLast = nPos + nCount == aData.Length;
                byte[] aBody = new byte[6 + nCount];
                BinaryPrimitives.WriteUInt32BigEndian(aBody, (uint)(nCount + 2));
                aBody[4] = nContextId;
                aBody[5] = (byte)(nCommandBit | (bLast ? 2 : 0));
                Array.Copy(aData, nPos, aBody, 6, nCount);
                await WritePduAsync(0x04, aBody);
                nPos += nCount;
            }
            while (nPos < aData.Length);
        }

        /// <summary>
        /// The command set of a request (no status) or of its response (with the status).
        /// </summary>
        internal static byte[] EncodeCommand(DicomRequest request, DicomStatus? status)
        {
            bool bStoreRequest = (status is null) && (request is DicomCStoreRequest);
            var lElements = new List<(uint, string, byte[])>
            {
                (0x00000002, "UI", DicomDataset.UidValue(request.m_sSopClassUid)),
                (0x00000100, "US", BitConverter.GetBytes((ushort)(request.m_nCommandField | (status is null ? 0 : 0x8000)))),
                (status is null ? 0x00000110u : 0x00000120u, "US", BitConverter.GetBytes(request.m_nMessageId)),
            };
            if (bStoreRequest)
            {
                lElements.Add((0x00000700, "US", BitConverter.GetBytes((ushort)0)));
            }
            lElements.Add((0x00000800, "US", BitConverter.GetBytes((ushort)(bStoreRequest ? 0x0000 : 0x0101))));
            if (status is not null)
            {
                lElements.Add((0x00000900, "US", BitConverter.GetBytes(status.m_nCode)));
            }
            if (request.m_sSopInstanceUid.Length > 0)
            {
                lElements.Add((0x00001000, "UI", DicomDataset.UidValue(request.m_sSopInstanceUid)));
            }

            return DicomDataset.EncodeGroup(false, lElements.ToArray());
        }

        /// <summary>
        /// An A-ASSOCIATE-RQ (type 01) with the proposed transfer syntaxes of each context, or an
        /// A-ASSOCIATE-AC (type 02) with each context's result and accepted transfer syntax.
        /// </summary>
        internal static byte[] EncodeAssociate(byte nType, DicomAssociation association)
        {
            var stream = new MemoryStream();
            stream.Write(new byte[] { 0, 1, 0, 0 });
            stream.Write(Encoding.ASCII.GetBytes(association.m_sCalledAe.PadRight(16)[..16]));
            stream.Write(Encoding.ASCII.GetBytes(association.m_sCallingAe.PadRight(16)[..16]));
            stream.Write(new byte[32]);
            WriteItem(stream, 0x10, "1.2.840.10008.3.1.1.1");

            foreach (var context in association.m_Contexts)
            {
                var item = new MemoryStream();
                item.Write(new byte[] { context.m_nId, 0, (byte)(nType == 0x01 ? 0 : context.m_nResult), 0 });
                if (nType == 0x01)
                {
                    WriteItem(item, 0x30, context.m_sAbstractSyntax);
                    context.m_TransferSyntaxes.ForEach(sUid => WriteItem(item, 0x40, sUid));
                }
                else
                {
                    WriteItem(item, 0x40, context.m_nResult == 0 ? context.m_sAcceptedTransferSyntax : context.m_TransferSyntaxes.FirstOrDefault() ?? string.Empty);
                }
                WriteItem(stream, (byte)(nType == 0x01 ? 0x20 : 0x21), item.ToArray());
            }

            var userInformation = new MemoryStream();
            byte[] aMaxPdu = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(aMaxPdu, MaxPdu);
            WriteItem(userInformation, 0x51, aMaxPdu);
            WriteItem(userInformation, 0x52, DicomFile.ImplementationClassUid);
            WriteItem(stream, 0x50, userInformation.ToArray());

            return stream.ToArray();
        }

        /// <summary>
        /// Reads an A-ASSOCIATE-RQ or -AC; an AC's context holds its one transfer syntax in
        /// m_TransferSyntaxes.
        /// </summary>
        internal static DicomAssociation DecodeAssociate(byte[] aBody)
        {
            var association = new DicomAssociation
            {
                m_sCalledAe = Encoding.ASCII.GetString(aBody, 4, 16).Trim(),
                m_sCallingAe = Encoding.ASCII.GetString(aBody, 20, 16).Trim()
            };

            foreach (var (nType, aValue) in ReadItems(aBody, 68))
            {
                if ((nType == 0x20) || (nType == 0x21))
                {
                    var context = new DicomPresentationContext { m_nId = aValue[0], m_nResult = aValue[2] };
                    foreach (var (nSubType, aSubValue) in ReadItems(aValue, 4))
                    {
                        string sUid = Encoding.ASCII.GetString(aSubValue).TrimEnd('\0', ' ');
                        if (nSubType == 0x30)
                        {
                            context.m_sAbstractSyntax = sUid;
                        }
                        else if (nSubType == 0x40)
                        {
                            context.m_TransferSyntaxes.Add(sUid);
                        }
                    }
                    association.m_Contexts.Add(context);
                }
                else if (nType == 0x50)
                {
                    foreach (var (nSubType, aSubValue) in ReadItems(aValue, 0))
                    {
                        if (nSubType == 0x51)
                        {
                            association.m_nMaxPdu = BinaryPrimitives.ReadUInt32BigEndian(aSubValue);
                        }
                    }
                }
            }

            return association;
        }

        private static IEnumerable<(byte nType, byte[] aValue)> ReadItems(byte[] aData, int nPos)
        {
            while (nPos + 4 <= aData.Length)
            {
                int nLength = BinaryPrimitives.ReadUInt16BigEndian(aData.AsSpan(nPos + 2));
                yield return (aData[nPos], aData[(nPos + 4)..(nPos + 4 + nLength)]);
                nPos += 4 + nLength;
            }
        }

        private static void WriteItem(Stream stream, byte nType, string sValue)
        {
            WriteItem(stream, nType, Encoding.ASCII.GetBytes(sValue));
        }

        private static void WriteItem(Stream stream, byte nType, byte[] aValue)
        {
            stream.WriteByte(nType);
            stream.WriteByte(0);
            stream.WriteByte((byte)(aValue.Length >> 8));
            stream.WriteByte((byte)aValue.Length);
            stream.Write(aValue);
        }
    }
}
