/*
 * Writes small DICOM files into a temporary folder with DicomWriter and checks that DICOMReader,
 * DICOMSorter and DICOMSeries turn them into volumes and series. Most tests share writeFolder:
 * four CT slices written in shuffled order, a two-slice MR series of another size, and a file that
 * is not DICOM, so the readers must group by series, pick the larger one and sort slices by
 * location. Pixel values come from ctPixel, so every voxel tells which slice and position it came
 * from.
 */
using System;
using System.IO;
using System.Linq;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class DicomTests : TempDirTest
    {
        static readonly double[] locations = { 15, 10, 17.5, 12.5 }; // written shuffled

        /// <summary>
        /// Encodes location and position in the value: location 17.5, row 3, column 5 gives 175 + 3
        /// + 10 = 188, so a slice read out of order or with rows and columns swapped fails the
        /// checks.
        /// </summary>
        static int ctPixel(double location, int r, int c)
        {
            return (int)(location * 10) + r + 2 * c;
        }

        /// <summary>
        /// Writes one file per entry of locations, named by its index, so file order is 15, 10,
        /// 17.5, 12.5 and the reader has to sort.
        /// </summary>
        string[] writeCtSeries(DicomWriter w)
        {
            return locations.Select((loc, i) =>
            {
                string name = Path.Combine(dir, "ct" + i + ".dcm");
                w.write(name, loc, (r, c) => ctPixel(loc, r, c));
                return name;
            }).ToArray();
        }

        string[] writeFolder()
        {
            var ct = new DicomWriter { patientName = "DOE^JON", manufacturer = "ACME CT" };
            string[] files = writeCtSeries(ct);
            var mr = new DicomWriter { patientName = "DOE^JON", modality = "MR", seriesUID = "1.2.3.5", rows = 200, columns = 100 };
            mr.write(Path.Combine(dir, "mr0.dcm"), 0, (r, c) => 7);
            mr.write(Path.Combine(dir, "mr1.dcm"), 5, (r, c) => 7);
            // 30000 zero bytes hold no DICM marker after the 128-byte preamble, so
            // DICOMParser.ParseStream throws InvalidDataException for this file and the readers
            // must pass over it.
            File.WriteAllBytes(Path.Combine(dir, "notes.bin"), new byte[30000]);
            return files;
        }

        static void assertCtVolume(ImageRWslices16 im)
        {
            Assert.Equal(128, im.NrOfVoxelsX);
            Assert.Equal(128, im.NrOfVoxelsY);
            Assert.Equal(4, im.NrOfVoxelsZ);
            Assert.Equal(0.6, im.VoxelSizeX, 6);
            Assert.Equal(0.7, im.VoxelSizeY, 6);
            // Sorted, the locations 10, 12.5, 15 and 17.5 lie 2.5 apart, which is the z voxel size
            // expected.
            Assert.Equal(2.5, im.VoxelSizeZ, 6);
            // head first: highest slice location first
            double[] expected = { 17.5, 15, 12.5, 10 };
            // Slice z must hold the pixels written for expected[z]; index order is [z, y, x], so 3
            // is the row and 5 the column.
            for (int z = 0; z < 4; z++)
            {
                Assert.Equal(ctPixel(expected[z], 3, 5), im[z, 3, 5]);
            }
        }

        [Fact]
        public void DicomReader_LoadsTheLargestSeriesOfAFolder()
        {
            // Of the CT series with 4 slices and the MR series with 2, the CT one is expected,
            // with its slope, intercept and patient data as written into the CT files.
            writeFolder();
            var reader = new DICOMReader(new[] { dir });
            assertCtVolume(reader.inputImage);
            Assert.Equal(1, reader.inputImage.Slope);
            Assert.Equal(-1024, reader.inputImage.Intercept);
            Assert.Equal("DOE^JON", reader.patientName);
            Assert.Equal("054Y", reader.patientAge);
            Assert.Equal("F", reader.patientSex);
            Assert.Equal("ACME CT", reader.manufactorer);
            // the reader closes every file it has read
            foreach (string name in Directory.GetFiles(dir))
            {
                // Opening with FileShare.None throws an IOException while any other handle to the
                // file is still open, so each file must have been closed.
                new FileStream(name, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            }
        }

        [Fact]
        public void DicomReader_LoadsAListOfFiles_AndNeedsTwo()
        {
            string[] files = writeFolder();
            assertCtVolume(new DICOMReader(files).inputImage);
            // A single file gives no distance between slices, and no volume is expected from it;
            // the JPEG files are refused by the parser, so they give none either.
            Assert.Null(new DICOMReader(new[] { files[0] }).inputImage);
            Assert.Null(new DICOMReader(writeJpegSlices()).inputImage);
        }

        /// <summary>
        /// two slices in JPEG baseline, a transfer syntax the DICOM stand-in refuses
        /// </summary>
        string[] writeJpegSlices()
        {
            // DICOMParser.ParseStream accepts only explicit and implicit VR little endian and
            // throws NotSupportedException for this JPEG baseline syntax.
            var jpeg = new DicomWriter { transferSyntax = "1.2.840.10008.1.2.4.50", seriesUID = "7.7" };
            jpeg.write(path("j0.dcm"), 0, (r, c) => 0);
            jpeg.write(path("j1.dcm"), 5, (r, c) => 0);
            return new[] { path("j0.dcm"), path("j1.dcm") };
        }

        [Fact]
        public void DicomReader_FeetFirstSeriesKeepsAscendingOrder()
        {
            // With patient position FFS the slices stay in ascending location, so slice 0 is at 10
            // and slice 3 at 17.5, the reverse of the head-first order checked in assertCtVolume.
            writeCtSeries(new DicomWriter { patientPosition = "FFS" });
            var im = new DICOMReader(new[] { dir }).inputImage;
            Assert.Equal(ctPixel(10, 0, 0), im[0, 0, 0]);
            Assert.Equal(ctPixel(17.5, 0, 0), im[3, 0, 0]);
        }

        [Fact]
        public void LoadDicomSingleFile_ReadsOneSlice_InImplicitVR()
        {
            string name = Path.Combine(dir, "one.dcm");
            // In implicit VR the parsed elements carry no VR, and DicomDictionary.ImplicitVR names
            // only rows and columns as binary US, so slope, intercept and spacing must be read
            // from text; one slice gives no slice distance, and a z voxel size of 1 is expected.
            new DicomWriter { explicitVR = false, pixelSpacing = "0.5\\0.5", slope = "2", intercept = "-1000" }
                .write(name, 3, (r, c) => 100 * r + c);
            var im = DICOMReader.loadDicomSingleFile(name);
            Assert.Equal(1, im.NrOfVoxelsZ);
            Assert.Equal(128, im.NrOfVoxelsX);
            Assert.Equal(0.5, im.VoxelSizeX);
            Assert.Equal(1, im.VoxelSizeZ);
            Assert.Equal(2, im.Slope);
            Assert.Equal(-1000, im.Intercept);
            // Row 7, column 9 was written as 100 * 7 + 9 = 709.
            Assert.Equal(100 * 7 + 9, im[0, 7, 9]);
            Assert.Null(DICOMReader.loadDicomSingleFile(Path.Combine(dir, "missing.dcm")));
            // This text file is only 9 bytes: ReadBytes(128) takes them all, the 4 bytes read next
            // are empty instead of DICM, and ParseStream throws InvalidDataException.
            File.WriteAllText(path("notes.txt"), "not DICOM");
            Assert.Null(DICOMReader.loadDicomSingleFile(path("notes.txt")));
            Assert.Null(DICOMReader.loadDicomSingleFile(writeJpegSlices()[0]));
        }

        [Fact]
        public void DicomSorter_GroupsSeries()
        {
            writeFolder();
            // ParseStream trims the trailing NUL, leaving the explicit VR big endian syntax, which
            // it rejects with NotSupportedException; this file and the non-DICOM one must not form
            // series, so only CT and MR remain.
            new DicomWriter { transferSyntax = "1.2.840.10008.1.2.2\0", seriesUID = "9.9" }   // big endian: refused
                .write(Path.Combine(dir, "be.dcm"), 0, (r, c) => 0);
            var sorter = new DICOMSorter(dir);
            sorter.scanDicomFiles();
            Assert.Equal(2, sorter.allSeries.Count);
            DICOMSeries ct = sorter.allSeries.Single(s => s.modality.StartsWith("CT"));
            Assert.Equal(4, ct.nrOfSlices);
            Assert.Equal(locations.OrderBy(l => l), ct.sliceLocations.OrderBy(l => l));
            // Scan length is 17.5 - 10 = 7.5 over the four locations, and slice thickness is the
            // 2.5 between neighbours.
            Assert.Equal(7.5, ct.scanLength);
            Assert.Equal(2.5, ct.sliceThickness);
            Assert.Equal(2, sorter.allSeries.Single(s => s.modality.StartsWith("MR")).nrOfSlices);
            Assert.Single(sorter.patientNames);
            Assert.Equal(2, sorter.modalityNames.Count);
        }

        [Fact]
        public void DicomSorter_TakesAListOfFiles()
        {
            string[] files = writeFolder();
            // The first three files are at 15, 10 and 17.5 and form one CT series of 3 slices.
            var sorter = new DICOMSorter(files.Take(3).ToArray());
            sorter.scanDicomFiles();
            Assert.Equal(3, sorter.allSeries.Single().nrOfSlices);
        }

        [Fact]
        public void DicomSeries_LoadsItsVolumeSortedBySliceLocation()
        {
            writeFolder();
            var sorter = new DICOMSorter(dir);
            sorter.scanDicomFiles();
            DICOMSeries ct = sorter.allSeries.Single(s => s.modality.StartsWith("CT"));
            // Both load paths must give the same volume; the expected z position is 10, the lowest
            // location, although slice 0 of the head-first volume holds 17.5.
            foreach (var im in new[] { ct.loadImage(), ct.loadImageSlicewise() })
            {
                assertCtVolume(im);
                Assert.Equal(100.5, im.ImagePositionPatient.x);
                Assert.Equal(-80, im.ImagePositionPatient.y);
                Assert.Equal(10, im.ImagePositionPatient.z);
            }
            // German culture writes decimals with a comma, so 100.5 comes back here only if the
            // position text is parsed independent of the current culture.
            underGermanCulture(() => Assert.Equal(100.5, ct.loadImage().ImagePositionPatient.x));
        }
    }
}
