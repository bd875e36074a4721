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
    /// Loads one volume from a directory or a file list: it picks one series, orders its slices
    /// along z, and fills inputImage and the patient fields. Every failure only writes to the
    /// console and leaves inputImage unset.
    /// </summary>
    public class DICOMReader
    {
        public ImageRWslices16 inputImage;
        public string patientName;
        public string patientAge;
        public string patientSex;
        public string manufactorer;

        public DICOMReader(string[] nameList)
        {
            loadDicom(nameList);
        }

        /*!
         * \brief loadDicom: load the entire directory from the series the first file is contained in
         * \param nameList: take the first file name in the list, ignore the others 
         * this is to mimick inputImageReader.loadInputFile(String[])
         */
        private void loadDicom(string[] nameList) 
        {
            // Null or empty input leaves every field unset.
            if (nameList == null || nameList.Length <= 0)
            {
                return;
            }
            string firstName = nameList[0];
            DirectoryInfo di = null;
            // The constructor throws on malformed paths; such input is reported and then ignored.
            try
            {
                di = new DirectoryInfo(firstName);
            }
            catch
            {
                Console.WriteLine("could not open directory: " + firstName);
            }
            if (di == null)
            {
                return;
            }
           
            // When the first name is a directory, the rest of the list is ignored.
            if (di.Exists)
            {
                loadDicomFromDir(di.FullName);
                return;
            }
            // apparently the specific files are selected, load them:
            List<FileInfo> fiList = new List<FileInfo>();
            // Names that do not exist are dropped, so fewer than two survivors stops loading in
            // loadDicomFiles.
            foreach (string fileName in nameList)
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    fiList.Add(fi);
                }
            }
            FileInfo[] fileList = fiList.ToArray();
            loadDicomFiles(fileList);
        }

        /*
         * 1. group the files by series and take the largest series
         * 2. sort the files of that series by their z-coordinate
         * 3. load the pixel data of all slices
         * 4. capture patient data, rescale values and the correct voxel size
         */
        private void loadDicomFiles(FileInfo[] dicomFiles)
        {
            // Fewer than two files cannot give a slice spacing, so loading stops here.
            if (dicomFiles.Length < 2)
            {
                Console.WriteLine("Please load at least two valid files");
                return;
            }
            FileInfo[][] sortedLists = sortDicomFileListBySeriesModality(dicomFiles);
            // Start from the first group, which is a CT series whenever one exists, because of the
            // modality ordering.
            dicomFiles = sortedLists[0];
            if (sortedLists.Length > 1)
            {
                Console.WriteLine("contains more than one series: taking largest");
            }
            int maxIndex;
            for (maxIndex = 0; maxIndex < sortedLists.Length; maxIndex++)
            {
                // Only a strictly larger group replaces it, so on equal size the earlier group,
                // and thus CT, wins.
                if (sortedLists[maxIndex].Length > dicomFiles.Length)
                {
                    dicomFiles = sortedLists[maxIndex];
                }
            }

            double sliceSpacing;
            // sliceSpacing is the distance between the two highest slice locations; null means no
            // file passed the filter.
            FileInfo[] fileList = sortDicomZorder(dicomFiles, out sliceSpacing);
            if (fileList == null)
            {
                return;
            }
            string[] fileNames = new string[fileList.Length];
            for (int i = 0; i < fileList.Length; i++)
            {
                fileNames[i] = fileList[i].FullName;
            }

            string patientName = getDicomPatientName(fileList[0]);
            DICOMObject obj;
            try
            {
                // Any exception from loading is reported as out of memory and leaves inputImage
                // unset.
                obj = new DICOMObject(fileNames, true, true, true);
            }
            catch
            {
                Console.WriteLine("load DICOM: out of memory");
                return;
            }
            if (obj.SliceData == null)
            {
                return;
            }
            // The absolute Increment keeps the z voxel size positive whatever the slice order.
            inputImage = new ImageRWslices16(obj.SliceData, obj.Delx, obj.Dely, Math.Abs(obj.Increment));
            // DICOM pads string values with a trailing space to an even length; trimming removes
            // it.
            char[] trimChar = { ' ' };
            this.patientName = obj.PatientName.TrimEnd(trimChar);
            this.manufactorer = obj.PatientManufactorer.TrimEnd(trimChar);
            this.patientAge = obj.PatientAge.TrimEnd(trimChar);
            this.patientSex = obj.PatientSex.TrimEnd(trimChar);
            inputImage.Slope = obj.RescaleSlope;
            inputImage.Intercept = obj.RescaleIntercept;
            // Fall back to the spacing measured from slice locations when the data gives no z
            // size.
            if (inputImage.VoxelSizeZ == 0)
            {
                inputImage.VoxelSizeZ = sliceSpacing;
            }
        }


        /*!
         * \brief load a single image
         * \param fileName: the name of the file in which the dicom image is stored
         * \return the image as ImageRWslices16, or null if the file doesn't exist or is not readable 
         */
        public static ImageRWslices16 loadDicomSingleFile(string fileName)
        {
            // Returns null for a null name, a missing file or an exception from the DICOMObject
            // constructor.
            if (fileName == null)
            {
                return null;
            }
            string[] nameList = new string[1];
            nameList[0]=fileName;
            FileInfo fi = new FileInfo(fileName);
            if (!fi.Exists)
            {
                return null;
            }
            string patientName = getDicomPatientName(fi);
            DICOMObject obj;
            try
            {
                obj = new DICOMObject(nameList);
            }
            catch
            {
                Console.WriteLine("load DICOM: out of memory");
                return null;
            }
            ImageRWslices16 image = new ImageRWslices16(obj.SliceData, obj.Delx, obj.Dely, Math.Abs(obj.Increment));
            image.Slope = obj.RescaleSlope;
            image.Intercept = obj.RescaleIntercept;
            if (image.VoxelSizeZ == 0)
            {
                image.VoxelSizeZ = 1; // dummy value, needed for xy plane only, therefore VoxelSizeZ doesn't matter
            }
            return image;
        
        }

        /*!
         * \brief loadDicomFromDir: load all files from the given directory.
         * If the directory does not contain enough files, look in its subdirectories as well,
         * taking the largest subdirectory if there is more than one
         * \param directoryName: path to the directory with the data
         * \return true if a directory was found and loaded, false on error or neither 
         * directory nor sub-directory found
         */
        private bool loadDicomFromDir(string directoryName)
        {
            DirectoryInfo di = new DirectoryInfo(directoryName);
            if (!di.Exists)
            {
                return false;
            }
            int maxIndex = 0;
            FileInfo[] files = di.GetFiles();
            // Descends one level per pass until a directory holds at least two files, since a
            // single file is not enough for a volume.
            while (files.Length < 2)
            {
                // Reset on each pass so that a lone subdirectory is taken at index 0.
                maxIndex = 0;
                DirectoryInfo[] subDirs = di.GetDirectories();
                if (subDirs.Length == 0)
                {
                    Console.WriteLine("cannot find appropriate directory: " + directoryName);
                    return false;
                }
                if (subDirs.Length > 1)
		        {
                    Console.WriteLine("more than one directory, taking largest");
                    int maxLength = 0;
                    int curLength = 0;
                    for (int i = 0; i < subDirs.Length; i++)
                    {
                        // Size counts files in the whole subtree, not just direct children; on a
                        // tie the first directory is kept.
                        curLength = subDirs[i].GetFiles("*", SearchOption.AllDirectories).Length;
                        if (curLength > maxLength)
                        {
                            maxLength = curLength;
                            maxIndex = i;
                        }
                    }
                }
                di = subDirs[maxIndex];
                files = di.GetFiles();
            }
            // True means loading was started, not that inputImage was filled.
            loadDicomFiles(files);
            return true;
        }
        
        /*!
         * \brief getDicomSeries: extract the series from dicom meta data
         */
        private string getDicomSeries (string fileName)
        {
            FileInfo fi = new FileInfo(fileName);
            if (!fi.Exists)
            {
                return null;
            }
            // A missing file gives null and a parse failure an empty string; either way such files
            // end up grouped as a series of their own.
            Stream reader = fi.OpenRead();
            DICOMParser parser = new DICOMParser();
            try
            {
                // Full parse here, unlike the meta-data-only readers below.
                parser.ParseStream(reader, false, false, false);
            }
            catch
            {
                reader.Close();
                return "";
            }
            reader.Close();
            string series;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.SERIES_INSTANCE_UID, out series);
            return series;
        }

        /*!
         * \brief getDicomSliceLocation: extract the slice location from dicom meta data
         */
        private double getDicomSliceLocation(FileInfo fi)
        {
            if (!fi.Exists)
            {
                return 0;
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
                return 0;
            }
            reader.Close();
            double sliceLocation;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.SLICE_LOCATION, out sliceLocation);
            return sliceLocation;
        }

        /*------------- FileInfo interface version of sorting: don't open as FileStream but use FileInfo ------------*/

        
        /*!
         * \brief sortDicomFileListBySeriesModality sort the DICOM files by distinguishing their series Instance UID and Modality
         * \param dicomFiles array of FileInfo objects for all dicom files
         * \return Array of arrays of FileInfo. Each object ref onto an a array of FileInfo from the same SeriesInstanceUID and Modality.
         */
        public FileInfo[][] sortDicomFileListBySeriesModality(FileInfo[] dicomFiles)
        {
            // Three parallel lists: index j holds one series' files, its modality and its UID, so
            // every swap below must move all three together.
            List<List<FileInfo>> sortedLists = new List<List<FileInfo>>();
            List<string> modalities = new List<string>();
            List<string> seriesInstanceUIDS = new List<string>();

            // Files are grouped by series UID only; the stored modality comes from the first file
            // of each group.
            foreach (FileInfo fi in dicomFiles)
            {
                string fileName = fi.FullName;
                string modality = getDicomModality(fileName);
                string series = getDicomSeries(fileName);
                int sortedIndex = -1;
                for (int j = 0; j < modalities.Count; j++)
                {
                    if (seriesInstanceUIDS[j] == series)
                    {
                        sortedIndex = j;
                        break;
                    }
                }
                if (sortedIndex >= 0)
                {
                    // found a matching series
                    sortedLists[sortedIndex].Add(fi);
                }
                else
                {
                    // didn't find a matching series, create a new one
                    List<FileInfo> newSeries = new List<FileInfo>();
                    newSeries.Add(fi);
                    sortedLists.Add(newSeries);
                    modalities.Add(modality);
                    seriesInstanceUIDS.Add(series);
                }
            }
            // sort series by modality: CT first
            for (int i = 1; i < modalities.Count; i++)
            {

                // Stable insertion sort: a CT group moves only past non-CT groups, so order within
                // each class stays as first seen. The match is a substring test, so any modality
                // containing CT counts.
                for (int j = i; j > 0 && ((modalities[j].IndexOf("CT") >= 0) && (modalities[j - 1].IndexOf("CT") < 0)); j--)
                {
                    string tmpString = modalities[j - 1];
                    modalities[j - 1] = modalities[j];
                    modalities[j] = tmpString;
                    tmpString = seriesInstanceUIDS[j - 1];
                    seriesInstanceUIDS[j - 1] = seriesInstanceUIDS[j];
                    seriesInstanceUIDS[j] = tmpString;
                    List<FileInfo> fiTmp = sortedLists[j - 1];
                    sortedLists[j - 1] = sortedLists[j];
                    sortedLists[j] = fiTmp;
                }
            }
            // move series with modality "Tsuv" before those with modality "TwoSuv"
            for (int i = 1; i < modalities.Count; i++)
            {
                // A Tsuv group moves back only past directly preceding TwoSuv groups and stops at
                // any other modality, so the CT-first order is kept.
                for (int j = i; j > 0 && ((modalities[j].IndexOf("Tsuv") >= 0) && (modalities[j - 1].IndexOf("TwoSuv") >= 0)); j--)
                {
                    string tmpString = modalities[j - 1];
                    modalities[j - 1] = modalities[j];
                    modalities[j] = tmpString;
                    tmpString = seriesInstanceUIDS[j - 1];
                    seriesInstanceUIDS[j - 1] = seriesInstanceUIDS[j];
                    seriesInstanceUIDS[j] = tmpString;
                    List<FileInfo> fiTmp = sortedLists[j - 1];
                    sortedLists[j - 1] = sortedLists[j];
                    sortedLists[j] = fiTmp;
                }
            }
            Console.WriteLine("lists " + sortedLists.Count);
            for (int j = 0; j < modalities.Count; j++)
            {
                Console.WriteLine(modalities[j] + " count " + sortedLists[j].Count + " " + seriesInstanceUIDS[j]);
            }
            // Rows follow the sorted order, so row 0 is the preferred series.
            FileInfo[][] returnfileList = new FileInfo[sortedLists.Count][];
            for (int i = 0; i < modalities.Count; i++)
            {
                returnfileList[i] = new FileInfo[sortedLists[i].Count];
                for (int j = 0; j < sortedLists[i].Count; j++)
                {
                    returnfileList[i][j] = sortedLists[i][j];
                }
            }
            return returnfileList;
        }

        /*!
        * \brief sortDicomZorder: sort all files by their z coordinate
        * \param fileList: list of FileInfo objects for all dicom files
        * \param sorted output: list of FileInfo objects sorted by z coordinate
        */
        private FileInfo[] sortDicomZorder(FileInfo[] fileList, out double sliceSpacing)
        {
            // Spacing stays zero unless at least two files pass the filter.
            sliceSpacing = 0;
            int len = fileList.Length;
            double[] location = new double[len];
            int[] indexSorter = new int[len];
            // extract the locations and sort: first the array of locations;
            // remember the indeces of the sorted array: by this we sort the array of files,
            // because we extract only the locations to improve speed      
            int i = 0;
            int n = 0;
            foreach (FileInfo fi in fileList)
            {
                // filter out obviously improperly named files;
                if ((fi.Extension == ".xml") || 
                    (fi.Name.IndexOf("DIRFILE") >= 0) ||
                    (fi.Name.IndexOf("DICOMDIR") >= 0) ||
                    (fi.Length < 20000) ||
                    (fi.Length > 50000000) ) 
                {
                    // Files with xml extension, DIRFILE or DICOMDIR names, or sizes outside 20000
                    // to 50000000 bytes are not treated as slices and get index -1 so they are
                    // skipped below.
                    indexSorter[i] = -1;
                    location[i] = double.MinValue; // sorts behind all slices
                }
                else
                {
                    // Unreadable files read as location 0 and stay in the result.
                    double curVal = getDicomSliceLocation(fi);
                    location[i] = curVal;
                    indexSorter[i] = i;
                    n++;
                }
                i++;
            }

            //optimized insertion sort; 
            for (i = 1; i < len; i++)
            {
                // If location[j] > location[j-1], swap the elements. Repeat this
                // until location[j] <= location[j-1].
                for (int j = i; ((j > 0) && (location[j] > location[j - 1])); j--)
                {
                    // Descending order: the highest location comes first and the double.MinValue
                    // entries gather at the end. Equal locations never swap, so the sort is
                    // stable.
                    double tmpDouble = location[j - 1];
                    location[j - 1] = location[j];
                    location[j] = tmpDouble;
                    int tmpInt = indexSorter[j - 1];
                    indexSorter[j - 1] = indexSorter[j];
                    indexSorter[j] = tmpInt;
                }
            }
            if (n > 1)
            {
                // E.g. top locations 12.5 and 10.0 give a spacing of 2.5; only the first two
                // slices are used.
                sliceSpacing = Math.Abs(location[1] - location[0]);
            }

            // apply the sorted indeces to fileList
            FileInfo[] sorted = new FileInfo[n];
            i = 0;
            // The n kept entries are exactly the leading ones, because excluded entries were
            // sorted behind them.
            for (int j = 0; j < len; j++)
            {
                if (indexSorter[j] >= 0)
                {
                    FileInfo fi = fileList[indexSorter[j]];
                    sorted[i] = fi;
                    i++;
                }
            }
            // Null signals that no file passed the filter.
            if (sorted.Length <= 0)
            {
                return null;
            }
            bool experiment = false;
            // Halving applies only for a matching user name and more than 700 slices.
            if ((System.Environment.UserName.IndexOf("user00001") >= 0) && (sorted.Length > 700))
            {
                experiment = true;
            }
            if (experiment)
            {
                int reduceFactor = 2;
                Console.WriteLine("dataset pretty large: taking every 2nd slice");
                // E.g. 701 slices give 350, taken from even indices 0 to 698; the last slice of an
                // odd count is dropped.
                FileInfo[] reducedList = new FileInfo[sorted.Length / reduceFactor];

                for (int j = 0, k = 0; j < reducedList.Length; j++, k += reduceFactor)
                {
                    reducedList[j] = sorted[k];
                }
                sorted = reducedList;
            }
            // The position is read from the first slice only and applied to the whole list.
            string patientPosition = getDicomPatientPosition(sorted[0]);
            if (patientPosition.IndexOf("FFS") >= 0)
            {
                // if the patient is feet first supine, we arrange slices the other way around:
                // this is because in general the result images displayed don't get flipped,
                // so we need to keep the orientation of the original.
                FileInfo[] flippedSorted = new FileInfo[sorted.Length];
                // The reversed list runs from the lowest to the highest location.
                for (int j = 0; j < sorted.Length; j++)
                {
                    flippedSorted[j] = sorted[sorted.Length - 1 - j];
                }
                sorted = flippedSorted;
            }
            return sorted;
        }

        /*!
         * \brief getDicomPatientName: read the given dicom file and extract its patient name
         * \param fi: the FileInfo of the dicom file
         * \return the name of the patient, or an empty string if the file doesn't exist.
         */
        public static string getDicomPatientName(FileInfo fi)
        {
            // A missing or unparsable file gives an empty string.
            if (!fi.Exists)
            {
                return "";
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
                return "";
            }
            reader.Close();
            string patientName;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.PATIENTS_NAME, out patientName);
            return patientName;
        }



        /*!
        * \brief getDicomPatientPosition: extract the patient position as string, for example head first supine (HFS) or feet first supine (FFS)
        * \param fi: the FileInfo of the dicom file
        */
        private string getDicomPatientPosition(FileInfo fi)
        {
            // A missing or unparsable file gives an empty string, so callers can apply IndexOf
            // without a null check.
            if (!fi.Exists)
            {
                return "";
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
                return "";
            }
            reader.Close();
            string patientPosition;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.PATIENT_POSITION, out patientPosition);
            return patientPosition;
        }

        /*!
         * \brief getDicomModality: extract the modality from dicom meta data
         */
        private string getDicomModality(string fileName)
        {
            // A missing file gives null and a parse failure an empty string.
            FileInfo fi = new FileInfo(fileName);
            if (!fi.Exists)
            {
                return null;
            }
            Stream reader = fi.OpenRead();
            DICOMParser parser = new DICOMParser();
            try
            {
                parser.ParseStream(reader, false, false, false);
            }
            catch
            {
                reader.Close();
                return "";
            }
            reader.Close();
            string modality;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.MODALITY, out modality);
            return modality;
        }

    } // end class
} // end namespace
