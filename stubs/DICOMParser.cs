// Stands in for the PMS.CT.CTCS DICOM toolkit (the maker's, not to be had here): reads DICOM Part 10
// files in explicit or implicit VR little endian; sequences are skipped.
using System;
using System.IO;
using System.Text;
using PMS.CT.CTCS.Definition;
using PMS.CT.CTCS.Dicom;

namespace PMS.CT.CTCS.DICOM
{
    public class DICOMParser
    {
        const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        const uint Item = 0xFFFEE000, ItemDelimitation = 0xFFFEE00D, SequenceDelimitation = 0xFFFEE0DD;
        static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        public MetaData DataSet = new MetaData();

        /// <summary>
        /// parses a DICOM Part 10 stream into DataSet; with parseMetaDataOnly it stops before the pixel data.
        /// Throws for a stream that is not DICOM or whose transfer syntax can't be read.
        /// </summary>
        public void ParseStream(Stream stream, bool unused1, bool unused2, bool parseMetaDataOnly)
        {
            DataSet = new MetaData();
            BinaryReader reader = new BinaryReader(stream);
            reader.ReadBytes(128);
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
            {
                throw new InvalidDataException("not a DICOM file");
            }
            // file meta information: group 0002, explicit VR little endian
            while (stream.Position < stream.Length && peekGroup(reader) == 0x0002)
            {
                readElement(reader, true, false);
            }
            string transferSyntax;
            DataSet.Get(DicomDictionary.TRANSFER_SYNTAX_UID, out transferSyntax);
            transferSyntax = transferSyntax.TrimEnd('\0', ' ');
            if (transferSyntax != ExplicitVRLittleEndian && transferSyntax != ImplicitVRLittleEndian)
            {
                throw new NotSupportedException("transfer syntax not supported: " + transferSyntax);
            }
            bool explicitVR = transferSyntax == ExplicitVRLittleEndian;
            while (stream.Position < stream.Length)
            {
                if (parseMetaDataOnly && peekTag(reader) == DicomDictionary.PIXEL_DATA)
                {
                    break;
                }
                readElement(reader, explicitVR, false);
            }
        }

        static ushort peekGroup(BinaryReader reader)
        {
            ushort group = reader.ReadUInt16();
            reader.BaseStream.Seek(-2, SeekOrigin.Current);
            return group;
        }

        static uint peekTag(BinaryReader reader)
        {
            uint tag = readTag(reader);
            reader.BaseStream.Seek(-4, SeekOrigin.Current);
            return tag;
        }

        static uint readTag(BinaryReader reader)
        {
            uint group = reader.ReadUInt16();
            uint element = reader.ReadUInt16();
            return (group << 16) | element;
        }

        /// <summary>
        /// reads one element; elements inside sequences (skip) are passed over
        /// </summary>
        void readElement(BinaryReader reader, bool explicitVR, bool skip)
        {
            uint tag = readTag(reader);
            string vr = "";
            uint length;
            if (tag == Item || tag == ItemDelimitation || tag == SequenceDelimitation)
            {
                length = reader.ReadUInt32();
            }
            else if (explicitVR)
            {
                vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                if (Array.IndexOf(LongVRs, vr) >= 0)
                {
                    reader.ReadUInt16();
                    length = reader.ReadUInt32();
                }
                else
                {
                    length = reader.ReadUInt16();
                }
            }
            else
            {
                length = reader.ReadUInt32();
            }

            if (length == 0xFFFFFFFF)
            {
                // sequence or item of undefined length: skip up to its delimitation
                uint end = tag == Item ? ItemDelimitation : SequenceDelimitation;
                while (peekTag(reader) != end)
                {
                    readElement(reader, explicitVR, true);
                }
                readElement(reader, explicitVR, true);
            }
            else if (tag == Item && length > 0 && skip)
            {
                long itemEnd = reader.BaseStream.Position + length;
                while (reader.BaseStream.Position < itemEnd)
                {
                    readElement(reader, explicitVR, true);
                }
            }
            else
            {
                byte[] value = reader.ReadBytes((int)length);
                if (value.Length < length)
                {
                    throw new EndOfStreamException("DICOM element truncated");
                }
                if (!skip && vr != "SQ")
                {
                    DataSet.Add(tag, vr, value);
                }
            }
        }
    }
}
