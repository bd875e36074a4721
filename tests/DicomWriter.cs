/*
 * Builds a minimal DICOM Part 10 file for one CT slice. write first gathers every attribute into a
 * tag-sorted map through text and us. It then emits the 128-byte preamble, the DICM marker and the
 * transfer syntax element, and walks the map in ascending tag order. The public fields are read
 * anew on each write and the map is cleared each time, so a test can change the fields between
 * slices. Just before patient name, writeSequence inserts a nested sequence of undefined length,
 * which keeps the tags ascending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ImageClasses.Tests
{
    /// <summary>
    /// writes small DICOM Part 10 CT slices for the tests (explicit or implicit VR little endian)
    /// </summary>
    class DicomWriter
    {
        public bool explicitVR = true;
        public string patientName = "DOE^JANE", patientAge = "054Y", patientSex = "F", manufacturer = "ACME";
        public string seriesUID = "1.2.3.4", modality = "CT", patientPosition = "HFS";
        public string pixelSpacing = "0.7\\0.6";
        public string slope = "1", intercept = "-1024";
        public int rows = 128, columns = 128;
        /// <summary>
        /// When null, the UID follows explicitVR; when set, it is written as given, while the
        /// elements are still encoded by explicitVR.
        /// </summary>
        public string transferSyntax;   // to write another transfer syntax UID than the one used

        /// <summary>
        /// Maps each tag to its VR and value bytes; SortedDictionary keeps the tags ascending, as a
        /// DICOM data set needs, and a repeated tag overwrites the earlier value.
        /// </summary>
        readonly SortedDictionary<uint, Tuple<string, byte[]>> elements = new SortedDictionary<uint, Tuple<string, byte[]>>();

        void text(uint tag, string vr, string value)
        {
            if (value.Length % 2 == 1)
                value += vr == "UI" ? "\0" : " ";
            elements[tag] = Tuple.Create(vr, Encoding.ASCII.GetBytes(value));
        }

        void us(uint tag, int value)
        {
            // BitConverter gives the two bytes of the unsigned short; values outside 0..65535 wrap
            // in the cast.
            elements[tag] = Tuple.Create("US", BitConverter.GetBytes((ushort)value));
        }

        /// <summary>
        /// writes one slice; pixel(row, column) gives its stored values
        /// </summary>
        public void write(string path, double sliceLocation, Func<int, int, int> pixel)
        {
            // Clearing lets one writer produce a whole series, each slice built from the current
            // field values.
            elements.Clear();
            text(0x00080060, "CS", modality);
            text(0x00080070, "LO", manufacturer);
            text(0x00100010, "PN", patientName);
            text(0x00100040, "CS", patientSex);
            text(0x00101010, "AS", patientAge);
            text(0x00185100, "CS", patientPosition);
            text(0x0020000E, "UI", seriesUID);
            // Image position is x\y\z with the slice location as z; the invariant culture keeps
            // the decimal point, so 2.5 is written as "2.5" under any culture.
            text(0x00200032, "DS", "-100.5\\-80\\" + sliceLocation.ToString(System.Globalization.CultureInfo.InvariantCulture));
            text(0x00201041, "DS", sliceLocation.ToString(System.Globalization.CultureInfo.InvariantCulture));
            us(0x00280010, rows);
            us(0x00280011, columns);
            text(0x00280030, "DS", pixelSpacing);
            // 16 bits allocated, matching the two bytes per pixel written below.
            us(0x00280100, 16);
            text(0x00281052, "DS", intercept);
            text(0x00281053, "DS", slope);
            // Pixels are stored row by row, two bytes each: pixel (r = 1, c = 2) of a 128-column
            // slice lands at byte 2 * (128 + 2) = 260.
            byte[] pixels = new byte[rows * columns * 2];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    BitConverter.GetBytes((ushort)pixel(r, c)).CopyTo(pixels, 2 * (r * columns + c));
            elements[0x7FE00010] = Tuple.Create("OW", pixels);

            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[128]);
                w.Write(Encoding.ASCII.GetBytes("DICM"));
                // The trailing NUL gives the UID an even length.
                string ts = transferSyntax ?? (explicitVR ? "1.2.840.10008.1.2.1\0" : "1.2.840.10008.1.2\0");
                // The meta element is always written with explicit VR, whatever the data set uses.
                writeElement(w, 0x00020010, "UI", Encoding.ASCII.GetBytes(ts), true);
                foreach (var e in elements)
                {
                    // (0008,1140) sorts between manufacturer (0008,0070) and patient name
                    // (0010,0010), so writing the sequence here keeps the tags ascending.
                    if (e.Key == 0x00100010)
                        writeSequence(w);
                    writeElement(w, e.Key, e.Value.Item1, e.Value.Item2, explicitVR);
                }
            }
        }

        static void writeTag(BinaryWriter w, uint tag)
        {
            // Group number first, then element number, each as a 16-bit value.
            w.Write((ushort)(tag >> 16));
            w.Write((ushort)(tag & 0xFFFF));
        }

        static void writeElement(BinaryWriter w, uint tag, string vr, byte[] value, bool explicitVR)
        {
            writeTag(w, tag);
            // Implicit VR: the tag is followed directly by a 32-bit length.
            if (!explicitVR)
            {
                w.Write((uint)value.Length);
            }
            else if (vr == "OW" || vr == "OB" || vr == "SQ")
            {
                // OW, OB and SQ take two reserved zero bytes and a 32-bit length; other VRs get a
                // 16-bit length, so their values must stay under 65536 bytes.
                w.Write(Encoding.ASCII.GetBytes(vr));
                w.Write((ushort)0);
                w.Write((uint)value.Length);
            }
            else
            {
                w.Write(Encoding.ASCII.GetBytes(vr));
                w.Write((ushort)value.Length);
            }
            w.Write(value);
        }

        /// <summary>
        /// Referenced Image Sequence (0008,1140) of undefined length, its item of undefined length holding a modality
        /// </summary>
        void writeSequence(BinaryWriter w)
        {
            writeTag(w, 0x00081140);
            if (explicitVR)
            {
                w.Write(Encoding.ASCII.GetBytes("SQ"));
                w.Write((ushort)0);
            }
            // 0xFFFFFFFF marks undefined length, so the sequence ends with a delimitation item
            // instead of a byte count.
            w.Write(0xFFFFFFFF);
            // Item tag (FFFE,E000), also of undefined length.
            writeTag(w, 0xFFFEE000);
            w.Write(0xFFFFFFFF);
            // The nested modality is MR while the top-level one is CT by default, so a reader
            // taking the value from inside the sequence would get a different result.
            writeElement(w, 0x00080060, "CS", Encoding.ASCII.GetBytes("MR"), explicitVR);
            // Item delimitation, then sequence delimitation, each with a zero length.
            writeTag(w, 0xFFFEE00D);
            w.Write(0u);
            writeTag(w, 0xFFFEE0DD);
            w.Write(0u);
        }
    }
}
