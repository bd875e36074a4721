// Stands in for the PMS.CT.CTCS DICOM toolkit (the maker's, not to be had here): the elements of a
// parsed DICOM data set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PMS.CT.CTCS.Definition;

namespace PMS.CT.CTCS.Dicom
{
    public class MetaData
    {
        readonly Dictionary<uint, string> vrs = new Dictionary<uint, string>();
        readonly Dictionary<uint, byte[]> values = new Dictionary<uint, byte[]>();

        internal void Add(uint tag, string vr, byte[] value)
        {
            vrs[tag] = vr != "" ? vr : DicomDictionary.ImplicitVR(tag);
            values[tag] = value;
        }

        internal byte[] GetBytes(uint tag)
        {
            byte[] value;
            return values.TryGetValue(tag, out value) ? value : null;
        }

        /// <summary>
        /// the value as stored (text with its padding); "" when the tag is not in the data set
        /// </summary>
        public void Get(uint tag, out string value)
        {
            byte[] bytes = GetBytes(tag);
            value = bytes == null ? "" : Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// the (first) numeric value; 0 when the tag is not in the data set
        /// </summary>
        public void Get(uint tag, out double value)
        {
            value = 0;
            byte[] bytes = GetBytes(tag);
            if (bytes == null || bytes.Length == 0)
            {
                return;
            }
            switch (vrs[tag])
            {
                case "US": value = BitConverter.ToUInt16(bytes, 0); break;
                case "SS": value = BitConverter.ToInt16(bytes, 0); break;
                case "UL": value = BitConverter.ToUInt32(bytes, 0); break;
                case "SL": value = BitConverter.ToInt32(bytes, 0); break;
                case "FL": value = BitConverter.ToSingle(bytes, 0); break;
                case "FD": value = BitConverter.ToDouble(bytes, 0); break;
                default:
                    string text = Encoding.ASCII.GetString(bytes).Split('\\')[0].Trim(' ', '\0');
                    double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                    break;
            }
        }
    }
}
