using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using PMS.CT.CTCS;
using PMS.CT.CTCS.DICOM;
using PMS.CT.CTCS.Definition;
using PMS.CT.CTCS.Dicom;
using Geometry;

namespace ImageClasses
{
    /// <summary>
    /// One series gathered by DICOMSorter: its tags come from the first scanned file, while files
    /// and sliceLocations grow by one entry per slice.
    /// </summary>
    public class DICOMSeries
    {
        public string patientID, patientName, seriesUID, acquisitionDateTime, acquisitionDate,
            seriesDate, seriesTime, studyDate, studyTime, modality;
        public string dateString;
        public DateTime date;
        public double sliceLocation;
        public string patientPosition;
        public bool isValid;
        public int nrOfSlices;
        public double sliceThickness;
        public double scanLength;
        public double minSliceLocation;
        public double maxSliceLocation;
        public List<FileInfo> files = new List<FileInfo>(); // should be of same length as sliceLocations, but won't necessarily be sorted
        public List<double> sliceLocations = new List<double>(); // not necessarily sorted

        public DICOMSeries()
        {

        }

        public override string ToString()
        {
            return modality + " " + nrOfSlices.ToString() + " " + sliceThickness + " " + acquisitionDate + " " + studyTime;
        }

        public void sortBySliceLocation()
        {
            int factor = 1;
            // Prefix match: a position starting with HF sorts by descending location, any other by
            // ascending. With factor -1, e.g. locations 10, 30, 20 become 30, 20, 10.
            if (patientPosition.IndexOf("HF") == 0)
            {
                factor = -1;
            }
            else
            {
                factor = 1;
            }
            for (int i = 1; i < sliceLocations.Count; i++)
			{
                // The strict comparison keeps equal locations in scan order; files swap in step so
                // both lists stay aligned.
                for (int j = i; j > 0 && sliceLocations[j-1]*factor>sliceLocations[j]*factor; j--)
                {
                    double tmpDouble = sliceLocations[j-1];
                    sliceLocations[j-1] = sliceLocations[j];
                    sliceLocations[j] = tmpDouble;
                    FileInfo fi = files[j-1];
                    files[j-1] = files[j];
                    files[j] = fi;
                }
            }
        }
        /* !
         * \brief loadDicomImage load dicom image files (*.dcm) from the root directory or the specified files.
         * returns the DICOMObject with all images, where first indec is slice; dimensions are ini DICOMobject.
         */
        public DICOMObject loadDicomImage()
        {
            // Sorting happens in place, so files stays reordered after the load.
            sortBySliceLocation(); // and sort the files
            string [] fileNames = new string[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                fileNames[i] = files[i].FullName;
            }
            DICOMObject obj = new DICOMObject(fileNames);
            return obj;
        }

        public DICOMObject loadDicomImageSlicewise()
        {
            sortBySliceLocation(); // and sort the files
            string[] fileNames = new string[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                fileNames[i] = files[i].FullName;
            }
            bool keepPatientMetaData = true;
            bool keepGantryInfo = true;
            bool keepPrivateTags = true;
            DICOMObject obj = new DICOMObject(fileNames, keepPatientMetaData, keepGantryInfo, keepPrivateTags);
            return obj;
        }

        public ImageRWslices16 loadImage()
        {
            DICOMObject obj = loadDicomImage();
            ImageRWslices16 image = new ImageRWslices16(obj.SliceData, obj.Delx, obj.Dely, Math.Abs(obj.Increment));
            // Taken after sorting, so the position comes from the last file in slice order.
            image.ImagePositionPatient = getDicomImagePositionPatient(files);
            return image;
        }
        
        public ImageRWslices16 loadImageSlicewise()
        {
            DICOMObject obj = loadDicomImageSlicewise();
            if (obj.SliceData == null)
            {
                return null;
            }
            ImageRWslices16 image = new ImageRWslices16(obj.SliceData, obj.Delx, obj.Dely, Math.Abs(obj.Increment));
            image.ImagePositionPatient = getDicomImagePositionPatient(files);
            return image;
        }

        private DoublePoint3D getDicomImagePositionPatient(List<FileInfo> files)
        {
            DoublePoint3D ret = new DoublePoint3D();

            // Requires a non-empty list.
            FileInfo fi = files[files.Count-1];
            if (!fi.Exists)
            {
                // A missing or unparsable file gives the default-constructed point.
                return ret;
            }
            Stream reader = fi.OpenRead();
            DICOMParser parser = new DICOMParser();
            // to speed up, we parse the meta data only:
            bool parseMetaDataOnly = true;
            try
            {
                parser.ParseStream(reader, false, false, parseMetaDataOnly);
            }
            catch
            {
                reader.Close();
                return ret;
            }
            reader.Close();
            string imagePositionPatient;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.IMAGE_POSITION_PATIENT, out imagePositionPatient);
            // DICOM separates multiple values with a backslash; any count other than three keeps
            // the default point.
            string [] vals = imagePositionPatient.Split('\\');
            if (vals.Length == 3)
            {
                // Parsed with the en-US culture so the decimal point reads correctly whatever the
                // system locale.
                ret = new DoublePoint3D(Convert.ToDouble(vals[0], ImageRW.culture_en_US), Convert.ToDouble(vals[1], ImageRW.culture_en_US), Convert.ToDouble(vals[2], ImageRW.culture_en_US));
            }
            //"In the Image Plane module, the x, y and z coordinates of the upper left corner of the 
            // image are given by element (0020, 0032) Image Position (Patient), which is a type 1 element (always required).
            // DICOM lists the Patient Position (0018, 5100) as a required type 2 element. This means that even if information
            // is unavailable for this element, the element should still appear in the DICOM file with a blank value.
            // Now, it is often the case that the DICOM file does not contain a record of the Patient Position... but even if it
            // did, the description above clearly states that the Image Position data is given relative to a patient standing up straight,
            // with its right side on your left (DICOM co-ordinate system)..."
            // so instead of complicated conversions, take that we are dealing with feet first supine patent (change of sign, nothing else...)
            string patientPosition;
            dataSet.Get(DicomDictionary.PATIENT_POSITION, out patientPosition);
            // Only x changes sign; y and z stay as stored.
            ret.x = ret.x * -1;
            return ret;
        }


    } // end class
} // end namespace
