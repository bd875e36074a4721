// Stands in for the PMS.CT.CTCS DICOM toolkit (the maker's, not to be had here): the slices of one
// volume, read from DICOM files in the order given. The keep* flags choose what the toolkit keeps of
// the files; this stand-in always keeps what its callers read.
using System;
using System.Globalization;
using System.IO;
using PMS.CT.CTCS.Definition;
using PMS.CT.CTCS.DICOM;
using PMS.CT.CTCS.Dicom;

namespace PMS.CT.CTCS
{
    public class DICOMObject
    {
        /// <summary>
        /// one [row, column] array of 16 bit pixel values per file
        /// </summary>
        public ushort[][,] SliceData;
        public double Delx, Dely, Increment;
        public double RescaleSlope = 1, RescaleIntercept;
        public string PatientName = "", PatientAge = "", PatientSex = "", PatientManufactorer = "";

        public DICOMObject(string[] fileNames)
            : this(fileNames, false, false, false)
        {
        }

        public DICOMObject(string[] fileNames, bool keepPatientMetaData, bool keepGantryInfo, bool keepPrivateTags)
        {
            MetaData[] dataSets = new MetaData[fileNames.Length];
            for (int i = 0; i < fileNames.Length; i++)
            {
                using (Stream stream = File.OpenRead(fileNames[i]))
                {
                    DICOMParser parser = new DICOMParser();
                    parser.ParseStream(stream, false, false, false);
                    dataSets[i] = parser.DataSet;
                }
            }
            if (dataSets.Length == 0 || dataSets[0].GetBytes(DicomDictionary.PIXEL_DATA) == null)
            {
                return;
            }
            MetaData first = dataSets[0];
            first.Get(DicomDictionary.PATIENTS_NAME, out PatientName);
            first.Get(DicomDictionary.PATIENTS_AGE, out PatientAge);
            first.Get(DicomDictionary.PATIENTS_SEX, out PatientSex);
            first.Get(DicomDictionary.MANUFACTURER, out PatientManufactorer);
            if (first.GetBytes(DicomDictionary.RESCALE_SLOPE) != null)
            {
                first.Get(DicomDictionary.RESCALE_SLOPE, out RescaleSlope);
            }
            first.Get(DicomDictionary.RESCALE_INTERCEPT, out RescaleIntercept);
            double[] spacing = values(first, DicomDictionary.PIXEL_SPACING); // row spacing \ column spacing
            if (spacing.Length == 2)
            {
                Dely = spacing[0];
                Delx = spacing[1];
            }
            if (dataSets.Length > 1)
            {
                double[] p0 = values(dataSets[0], DicomDictionary.IMAGE_POSITION_PATIENT);
                double[] p1 = values(dataSets[1], DicomDictionary.IMAGE_POSITION_PATIENT);
                if (p0.Length == 3 && p1.Length == 3)
                {
                    Increment = p1[2] - p0[2];
                }
                else
                {
                    double l0, l1;
                    dataSets[0].Get(DicomDictionary.SLICE_LOCATION, out l0);
                    dataSets[1].Get(DicomDictionary.SLICE_LOCATION, out l1);
                    Increment = l1 - l0;
                }
            }

            SliceData = new ushort[dataSets.Length][,];
            for (int i = 0; i < dataSets.Length; i++)
            {
                double rows, columns;
                dataSets[i].Get(DicomDictionary.ROWS, out rows);
                dataSets[i].Get(DicomDictionary.COLUMNS, out columns);
                byte[] pixels = dataSets[i].GetBytes(DicomDictionary.PIXEL_DATA);
                ushort[,] slice = new ushort[(int)rows, (int)columns];
                Buffer.BlockCopy(pixels, 0, slice, 0, Math.Min(pixels.Length, slice.Length * 2));
                SliceData[i] = slice;
            }
        }

        static double[] values(MetaData dataSet, uint tag)
        {
            string text;
            dataSet.Get(tag, out text);
            text = text.Trim(' ', '\0');
            if (text == "")
            {
                return new double[0];
            }
            return Array.ConvertAll(text.Split('\\'), v => double.Parse(v, CultureInfo.InvariantCulture));
        }
    }
}
