// Stand-in for fo-dicom 5 (namespace FellowOakDicom), which the package registry does not serve:
// only the members that DicomBridge calls, written for this project. Part 10 files in implicit and
// explicit VR little endian are read and written; datasets are kept as stored, with no transcoding.
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace FellowOakDicom
{
    public static class IServiceCollectionExtension
    {
        /// <summary>
        /// Registers the client and server factories that DicomClientFactory and
        /// DicomServerFactory resolve.
        /// </summary>
        public static IServiceCollection AddFellowOakDicom(this IServiceCollection services)
        {
            services.AddSingleton<DicomClientFactoryService>();
            services.AddSingleton<DicomServerFactoryService>();
            return services;
        }
    }

    public class DicomSetupBuilder
    {
        private static IServiceProvider? s_Provider = null;

        public static void UseServiceProvider(IServiceProvider provider)
        {
            s_Provider = provider;
        }

        /// <summary>
        /// The provider that was set, or else a default one built with AddFellowOakDicom.
        /// </summary>
        internal static IServiceProvider Provider => s_Provider ??= new ServiceCollection().AddFellowOakDicom().BuildServiceProvider();
    }

    public class DicomTag
    {
        /// <summary>
        /// Group in the high word, element in the low word.
        /// </summary>
        internal readonly uint m_nTag;

        public DicomTag(ushort group, ushort element)
        {
            m_nTag = ((uint)group << 16) | element;
        }

        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);
        public static readonly DicomTag StudyDescription = new DicomTag(0x0008, 0x1030);
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060);
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D);
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018);
    }

    public sealed class DicomUID
    {
        internal DicomUID(string sUid)
        {
            UID = sUid;
        }

        public string UID { get; }
    }

    public class DicomTransferSyntax
    {
        internal readonly string m_sUid;

        internal DicomTransferSyntax(string sUid)
        {
            m_sUid = sUid;
        }

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2");
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1");
    }

    public class DicomDataset
    {
        /// <summary>
        /// VRs whose explicit length is 32 bits, after two reserved bytes.
        /// </summary>
        private static readonly HashSet<string> s_LongVrs = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        /// <summary>
        /// The top-level elements by tag, with their values as stored.
        /// </summary>
        internal readonly Dictionary<uint, byte[]> m_Elements = new Dictionary<uint, byte[]>();

        /// <summary>
        /// Strings only: the first value, less trailing spaces and NULs; the default where the
        /// element is missing or empty.
        /// </summary>
        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
        {
            string sValue = GetString(tag.m_nTag).Split('\\')[0];
            if ((typeof(T) == typeof(string)) && (sValue.Length > 0))
            {
                return (T)(object)sValue;
            }

            return defaultValue;
        }

        internal string GetString(uint nTag)
        {
            return m_Elements.TryGetValue(nTag, out var aValue) ? Encoding.Latin1.GetString(aValue).TrimEnd(' ', '\0') : string.Empty;
        }

        /// <summary>
        /// Throws where the element is missing, as in a malformed command set.
        /// </summary>
        internal ushort GetUShort(uint nTag)
        {
            return BitConverter.ToUInt16(m_Elements[nTag]);
        }

        /// <summary>
        /// Reads the elements from nPos up to nEnd, keeping those of the top level. Content of
        /// undefined length (sequences, items, encapsulated pixel data) is walked to its delimiter;
        /// returns the position after that delimiter, or where the data ends.
        /// </summary>
        internal int Read(byte[] aData, int nPos, int nEnd, bool bExplicitVr, bool bTopLevel)
        {
            while (nPos + 8 <= nEnd)
            {
                uint nTag = ((uint)BitConverter.ToUInt16(aData, nPos) << 16) | BitConverter.ToUInt16(aData, nPos + 2);
                uint nLength;
                // Item and delimiter tags (FFFE,xxxx) have no VR, even in explicit VR.
                if (bExplicitVr && ((nTag >> 16) != 0xFFFE))
                {
                    if (s_LongVrs.Contains(Encoding.ASCII.GetString(aData, nPos + 4, 2)))
                    {
                        nLength = BitConverter.ToUInt32(aData, nPos + 8);
                        nPos += 12;
                    }
                    else
                    {
                        nLength = BitConverter.ToUInt16(aData, nPos + 6);
                        nPos += 8;
                    }
                }
                else
                {
                    nLength = BitConverter.ToUInt32(aData, nPos + 4);
                    nPos += 8;
                }

                if ((nTag == 0xFFFEE00D) || (nTag == 0xFFFEE0DD))
                {
                    return nPos;
                }

                if (nLength == 0xFFFFFFFF)
                {
                    nPos = Read(aData, nPos, nEnd, bExplicitVr, false);
                }
                else
                {
                    if (bTopLevel)
                    {
                        m_Elements[nTag] = aData[nPos..(nPos + (int)nLength)];
                    }
                    nPos += (int)nLength;
                }
            }

            return nPos;
        }

        /// <summary>
        /// Encodes one group's elements in little endian after its group length element, as the
        /// file meta group (explicit VR) and DIMSE command sets (implicit VR) are written.
        /// </summary>
        internal static byte[] EncodeGroup(bool bExplicitVr, params (uint nTag, string sVr, byte[] aValue)[] aElements)
        {
            var body = new MemoryStream();
            foreach (var (nTag, sVr, aValue) in aElements)
            {
                WriteElement(body, bExplicitVr, nTag, sVr, aValue);
            }

            var group = new MemoryStream();
            WriteElement(group, bExplicitVr, aElements[0].nTag & 0xFFFF0000, "UL", BitConverter.GetBytes((uint)body.Length));
            body.WriteTo(group);
            return group.ToArray();
        }

        private static void WriteElement(Stream stream, bool bExplicitVr, uint nTag, string sVr, byte[] aValue)
        {
            stream.Write(BitConverter.GetBytes((ushort)(nTag >> 16)));
            stream.Write(BitConverter.GetBytes((ushort)nTag));
            if (!bExplicitVr)
            {
                stream.Write(BitConverter.GetBytes((uint)aValue.Length));
            }
            else if (s_LongVrs.Contains(sVr))
            {
                stream.Write(Encoding.ASCII.GetBytes(sVr + "\0\0"));
                stream.Write(BitConverter.GetBytes((uint)aValue.Length));
            }
            else
            {
                stream.Write(Encoding.ASCII.GetBytes(sVr));
                stream.Write(BitConverter.GetBytes((ushort)aValue.Length));
            }
            stream.Write(aValue);
        }

        /// <summary>
        /// A UID value, padded with a NUL to an even length.
        /// </summary>
        internal static byte[] UidValue(string sUid)
        {
            return Encoding.ASCII.GetBytes(sUid.Length % 2 == 0 ? sUid : sUid + "\0");
        }
    }

    public class DicomFile
    {
        /// <summary>
        /// This stand-in's own implementation class UID, written to files and associations.
        /// </summary>
        internal const string ImplementationClassUid = "2.25.22112608845555748409050595202871452580";

        internal readonly string m_sSopClassUid;
        internal readonly string m_sSopInstanceUid;
        internal readonly string m_sTransferSyntaxUid;

        /// <summary>
        /// The dataset as stored or received, in m_sTransferSyntaxUid.
        /// </summary>
        internal readonly byte[] m_aDataset;

        internal DicomFile(string sSopClassUid, string sSopInstanceUid, string sTransferSyntaxUid, byte[] aDataset)
        {
            m_sSopClassUid = sSopClassUid;
            m_sSopInstanceUid = sSopInstanceUid;
            m_sTransferSyntaxUid = sTransferSyntaxUid;
            m_aDataset = aDataset;
            Dataset.Read(aDataset, 0, aDataset.Length, sTransferSyntaxUid != DicomTransferSyntax.ImplicitVRLittleEndian.m_sUid, true);
        }

        public DicomDataset Dataset { get; } = new DicomDataset();

        /// <summary>
        /// Reads the whole file: 128-byte preamble, "DICM", the meta group in explicit VR little
        /// endian, whose group length tells where the dataset begins.
        /// </summary>
        public static DicomFile Open(string fileName)
        {
            byte[] aData = File.ReadAllBytes(fileName);
            if ((aData.Length < 144) || (Encoding.ASCII.GetString(aData, 128, 4) != "DICM"))
            {
                throw new InvalidDataException(string.Format("'{0}' is not a DICOM file.", fileName));
            }

            int nDatasetStart = 144 + (int)BitConverter.ToUInt32(aData, 140);
            var meta = new DicomDataset();
            meta.Read(aData, 132, nDatasetStart, true, true);

            return new DicomFile(meta.GetString(0x00020002), meta.GetString(0x00020003), meta.GetString(0x00020010), aData[nDatasetStart..]);
        }

        public async Task SaveAsync(string fileName)
        {
            var stream = new MemoryStream();
            stream.Write(new byte[128]);
            stream.Write(Encoding.ASCII.GetBytes("DICM"));
            stream.Write(DicomDataset.EncodeGroup(true,
                (0x00020001, "OB", new byte[] { 0, 1 }),
                (0x00020002, "UI", DicomDataset.UidValue(m_sSopClassUid)),
                (0x00020003, "UI", DicomDataset.UidValue(m_sSopInstanceUid)),
                (0x00020010, "UI", DicomDataset.UidValue(m_sTransferSyntaxUid)),
                (0x00020012, "UI", DicomDataset.UidValue(ImplementationClassUid))));
            stream.Write(m_aDataset);

            await File.WriteAllBytesAsync(fileName, stream.ToArray());
        }
    }
}
