/*
 * Groups DICOM files into series by parsing each file's metadata header and collecting, for each
 * series UID, its files, slice locations, location range and derived slice spacing, along with the
 * distinct patient names and modalities seen. A caller supplies either explicit file names or a
 * root directory through a constructor or setRootDirName, then calls scanDicomFiles() and reads
 * allSeries, patientNames and modalityNames. Explicit file names take precedence over the root
 * directory. Each scan rebuilds the lists from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using PMS.CT.CTCS;
using PMS.CT.CTCS.Dicom;
using PMS.CT.CTCS.Definition;
using PMS.CT.CTCS.DICOM;

namespace ImageClasses
{
    public class DICOMSorter
    {
        public List<string> patientIDs = new List<string>();
        public List<string> patientNames = new List<string>();
        public List<string> modalityNames = new List<string>();
        /// <summary>
        /// Searched recursively by scanDicomFiles() only when specifiedFileNames is null or empty.
        /// </summary>
        public string DicomRootDirName = "";
        public string[] specifiedFileNames;
        /// <summary>
        /// One entry per distinct series UID; the DICOMSeries parsed from the first file of a
        /// series becomes the entry, so its date, modality and position fields come from that file.
        /// </summary>
        public List<DICOMSeries> allSeries = new List<DICOMSeries>();
        public List<DICOMSeries> selectedSeries = new List<DICOMSeries>();
        public DICOMSorter()
        {

        }

        public DICOMSorter(String dicomRootDirName)
        {
            DicomRootDirName = dicomRootDirName;
        }

        public DICOMSorter(String[] fileNames)
        {
            specifiedFileNames = fileNames;
        }

        public void setRootDirName(String dirName)
        {
            this.DicomRootDirName = dirName;
        }

        /// <summary>
        /// If the root directory is missing this returns before the overload runs, so the results
        /// of any earlier scan are left as they were.
        /// </summary>
        public void scanDicomFiles()
        {
            FileInfo[] allFiles;
            if (specifiedFileNames != null && specifiedFileNames.Length > 0)
            {
                allFiles = new FileInfo[specifiedFileNames.Length];
                // select the files that were specifically specified:
                for (int i = 0; i < specifiedFileNames.Length; i++)
                {
                    allFiles[i] = new FileInfo(specifiedFileNames[i]);
                }
            }
            else
            {
                DirectoryInfo di = new DirectoryInfo(DicomRootDirName);
                if (!di.Exists)
                {
                    return;
                }
                // Takes every file in every subdirectory with no extension filter; files that fail
                // to parse come back with isValid false and are dropped by the overload.
                allFiles = di.GetFiles("*", SearchOption.AllDirectories);
            }
            scanDicomFiles(allFiles);
        }

        /// <summary>
        /// Clears allSeries, patientNames and modalityNames first, then adds only files that exist
        /// and parse, so a repeated call never accumulates duplicates.
        /// </summary>
        public void scanDicomFiles(FileInfo[] allFiles)
        {
            allSeries.Clear();
            patientNames.Clear();
            modalityNames.Clear();
            for (int i = 0; i < allFiles.Length; i++)
            {
                FileInfo fi = allFiles[i];
                if (fi.Exists)
                {
                    DICOMSeries dc = getDicomTags(fi);
                    if (dc.isValid)
                    {
                        int matchIndex = -1;
                        // Linear search over the series found so far, comparing UIDs by string
                        // value; the loop stops at the first match.
                        for (int j = 0; j < allSeries.Count && matchIndex < 0; j++)
                        {
                            if (allSeries[j].seriesUID == dc.seriesUID)
                            {
                                matchIndex = j;
                            }
                        }
                        // A new series seeds min and max from its own first location, so the
                        // Math.Min and Math.Max below start from a real value rather than from
                        // zero.
                        if (matchIndex < 0) // if match doesn't exist yet, create it:
                        {
                            allSeries.Add(dc);
                            matchIndex = allSeries.Count - 1;
                            dc.minSliceLocation = dc.sliceLocation;
                            dc.maxSliceLocation = dc.sliceLocation;
                        }
                        // files and sliceLocations are appended together, so index i in both lists
                        // refers to the same slice, which sortBySliceLocation relies on when it
                        // swaps them in pairs.
                        allSeries[matchIndex].nrOfSlices++;
                        allSeries[matchIndex].files.Add(fi);
                        allSeries[matchIndex].sliceLocations.Add(dc.sliceLocation);
                        allSeries[matchIndex].minSliceLocation = Math.Min(allSeries[matchIndex].minSliceLocation, dc.sliceLocation);
                        allSeries[matchIndex].maxSliceLocation = Math.Max(allSeries[matchIndex].maxSliceLocation, dc.sliceLocation);
                        // Recomputed after every added file. Example: locations 10, 15 and 12.5
                        // give min 10, max 15, scanLength 5 and nrOfSlices 3, so sliceThickness is
                        // 5 / 2 = 2.5.
                        allSeries[matchIndex].scanLength = Math.Abs(allSeries[matchIndex].maxSliceLocation - allSeries[matchIndex].minSliceLocation);
                        // With a single slice the divisor nrOfSlices - 1 would be zero, so
                        // sliceThickness keeps its default of 0 until a second file arrives.
                        if (allSeries[matchIndex].nrOfSlices > 1)
                        {
                            allSeries[matchIndex].sliceThickness = allSeries[matchIndex].scanLength / (allSeries[matchIndex].nrOfSlices - 1);
                        }
                        // patient name: add if not present
                        matchIndex = -1;
                        // Records each distinct patient name once, in the order first seen.
                        for (int j = 0; j < patientNames.Count && matchIndex < 0; j++)
                        {
                            if (patientNames[j] == dc.patientName)
                            {
                                matchIndex = j;
                            }
                        }
                        if (matchIndex < 0) // if match doesn't exist yet, create it:
                        {
                            patientNames.Add(dc.patientName);
                        }
                        // modality: add if not present
                        matchIndex = -1;
                        // Records each distinct modality once, in the order first seen.
                        for (int j = 0; j < modalityNames.Count && matchIndex < 0; j++)
                        {
                            if (modalityNames[j] == dc.modality)
                            {
                                matchIndex = j;
                            }
                        }
                        if (matchIndex < 0) // if match doesn't exist yet, create it:
                        {
                            modalityNames.Add(dc.modality);
                        }
                    
                    }
                }
            }
        }

        /// <summary>
        /// Parses only the metadata and copies the needed tags into a fresh DICOMSeries; isValid
        /// stays false when the file is missing or parsing throws, which tells scanDicomFiles to
        /// skip the file.
        /// </summary>
        public DICOMSeries getDicomTags(FileInfo fi)
        {
            DICOMSeries dicomSeries = new DICOMSeries();
            if (!fi.Exists)
            {
                return dicomSeries;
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
                // The stream is closed on both the failure and success paths before any tag is
                // read.
                reader.Close();
                return dicomSeries;
            }
            reader.Close();
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.PATIENTS_NAME, out dicomSeries.patientName);
            dataSet.Get(DicomDictionary.SERIES_INSTANCE_UID, out dicomSeries.seriesUID);
            dataSet.Get(DicomDictionary.ACQUISITION_DATE, out dicomSeries.acquisitionDate);
            dataSet.Get(DicomDictionary.ACQUISITION_DATETIME, out dicomSeries.acquisitionDateTime);
            dataSet.Get(DicomDictionary.STUDY_DATE, out dicomSeries.studyDate);
            dataSet.Get(DicomDictionary.STUDY_TIME, out dicomSeries.studyTime);
            dataSet.Get(DicomDictionary.SERIES_DATE, out dicomSeries.seriesDate);
            dataSet.Get(DicomDictionary.SERIES_TIME, out dicomSeries.seriesTime);
            dataSet.Get(DicomDictionary.MODALITY, out dicomSeries.modality);
            dataSet.Get(DicomDictionary.SLICE_LOCATION, out dicomSeries.sliceLocation);
            dataSet.Get(DicomDictionary.PATIENT_POSITION, out dicomSeries.patientPosition);
            // Set only after a parse that did not throw.
            dicomSeries.isValid = true;
            return dicomSeries;
        }

        /*!
         * \brief getDicomPatientName: read the given dicom file and extract its patient name
         * \param fi: the FileInfo of the dicom file
         * \return the name of the patient, or an empty string if the file doesn't exist.
         */
        private string getDicomPatientName(FileInfo fi)
        {
            // Unlike getDicomTags, the parse below is not wrapped in a try, so a parse exception
            // goes to the caller instead of producing an empty name.
            if (!fi.Exists)
            {
                return "";
            }
            Stream reader = fi.OpenRead();
            DICOMParser parser = new DICOMParser();
            // to speed up, we parse the meta data only:
            bool parseMetaDataOnly = true;
            parser.ParseStream(reader, false, false, parseMetaDataOnly);
            reader.Close();
            string patientName;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.PATIENTS_NAME, out patientName);
            return patientName;
        }

        /*!
         * \brief getDicomSeries: extract the series from dicom meta data
         */
        private string getDicomSeries(string fileName)
        {
            // Parses the whole file rather than just its metadata. It returns null for a missing
            // file and an empty string when parsing fails, so the two cases can be told apart.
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
            string series;
            MetaData dataSet = parser.DataSet;
            dataSet.Get(DicomDictionary.SERIES_INSTANCE_UID, out series);
            return series;
        }

        /*!
         * \brief getDicomModality: extract the modality from dicom meta data
         */
        private string getDicomModality(string fileName)
        {
            // Uses the same full parse and the same return values as getDicomSeries: null for a
            // missing file, an empty string on a parse failure.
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
