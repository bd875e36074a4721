/*
 * Parses the tab-separated text header of an ICS image file into image dimensions, voxel spacing,
 * origin, sign, byte order, compression and two patient fields. The constructor does all the work
 * by reading the file line by line. Each line is dispatched on its first field, its second field
 * selects the value, and unrecognized lines are skipped. Values not found in the file keep their
 * field defaults.
 */
using System;
using System.IO;


namespace ImageClasses
{
    /// <summary>
    /// Reads the text header of an ICS image file
    /// </summary>
    public class ICSHeader
    {


        public enum CompressionType { Uncompressed, GZIP, Unknown };



        public double VoxelSizeX { get { return voxelSizeX; } }
        public double VoxelSizeY { get { return voxelSizeY; } }
        public double VoxelSizeZ { get { return voxelSizeZ; } }
        public int NrOfVoxelsX { get { return nrOfVoxelsX; } }
        public int NrOfVoxelsY { get { return nrOfVoxelsY; } }
        public int NrOfVoxelsZ { get { return nrOfVoxelsZ; } }
        public bool Signed { get { return signed; } }
        public CompressionType ComType { get { return comType; } }
        public int ByteOrder { get { return byteOrder; } }
        public double OriginX { get { return xOrigin; } }
        public double OriginY { get { return yOrigin; } }
        public double OriginZ { get { return zOrigin; } }
        public string PatientAge { get { return patientAge; } }
        public string PatientSex { get { return patientSex; } }

        //ICS Header data
        private double voxelSizeX = 1.0;
        private double voxelSizeY = 1.0;
        private double voxelSizeZ = 1.0;
        /// <summary>
        /// Dimensions stay -1 when the file is missing or has no layout sizes line.
        /// </summary>
        private int nrOfVoxelsX = -1;
        private int nrOfVoxelsY = -1;
        private int nrOfVoxelsZ = -1;
        private bool signed = false;
        private CompressionType comType = CompressionType.Uncompressed;
        /// <summary>
        /// Becomes 2 only when a byte_order line lists a first number greater than the second, as
        /// in "2 1", and otherwise stays 1.
        /// </summary>
        private int byteOrder = 1; //for ushort data -> 2 = little endian
        private double xOrigin = 0;
        private double yOrigin = 0;
        private double zOrigin = 0;
        private string patientAge;
        private string patientSex;


        public ICSHeader(string fileName)
        {
            readICS(fileName);
        }

        private void readICS(string fileName)
        {
            FileInfo file = null;
            // A name without the .ics extension gets it appended, so "scan" opens "scan.ics". The
            // check is case-sensitive, so "scan.ICS" becomes "scan.ICS.ics".
            if (fileName.EndsWith(".ics"))

                file = new FileInfo(fileName);
            else
                file = new FileInfo(fileName + ".ics");

            // A missing file is not an error: the constructor returns with every default intact.
            if (!file.Exists)
                return;

            TextReader tr = file.OpenText();

            string line;

            while ((line = tr.ReadLine()) != null)
            {
                // Fields are read by fixed index, so the numeric values of sizes, scale and origin
                // start at index 3, after the keyword pair and the type name.
                string[] s = line.Split('\t');


                if (s[0] == "layout")
                {
                    if (s[1] == "sizes")
                    //layout	sizes	integer	512	512	512
                    {
                        nrOfVoxelsX = Convert.ToInt32(s[3]);
                        nrOfVoxelsY = Convert.ToInt32(s[4]);
                        nrOfVoxelsZ = Convert.ToInt32(s[5]);
                    }
                }
                else if (s[0] == "parameter")
                {
                    if (s[1] == "scale")
                    //parameter	scale	real	0.000715143	0.000715143	0.001601
                    {
                        // These values are parsed with a fixed culture rather than the machine's,
                        // so the decimal point is read the same way everywhere.
                        voxelSizeX = Double.Parse(s[3], ImageRW.culture_en_US);
                        voxelSizeY = Double.Parse(s[4], ImageRW.culture_en_US);
                        voxelSizeZ = Double.Parse(s[5], ImageRW.culture_en_US);
                    }
                    else if (s[1] == "origin")
                    //parameter	origin	integer	205	233	0
                    {
                        xOrigin = Double.Parse(s[3], ImageRW.culture_en_US);
                        yOrigin = Double.Parse(s[4], ImageRW.culture_en_US);
                        zOrigin = Double.Parse(s[5], ImageRW.culture_en_US);
                    }
                }
                else if (s[0] == "representation")
                // representation	sign	signed
                {
                    if (s[1] == "sign")
                    {
                        if (s[2] == "signed")
                            signed = true;
                    }
                    // representation	byte_order	2	1
                    else if (s[1] == "byte_order")
                    {
                        // Compares the first two listed byte positions; a line with fewer than
                        // four fields leaves byteOrder unchanged.
                        if (s.Length >= 4 && Convert.ToInt32(s[2]) > Convert.ToInt32(s[3]))
                            byteOrder = 2;
                    }
                    //	representation	compression	gzip
                    else if (s[1] == "compression")
                    {
                        if (s[2] == "gzip")
                            comType = CompressionType.GZIP;
                    }

                }
                else if (line.StartsWith("history"))
                {
                    if (line.Contains("Patient's Age"))
                    //history	...	(0010,1010)[AS](Patient's Age) = 061Y
                    {
                        // Keeps the text after the first '=', up to any second '=', including the
                        // leading space, because the value is not trimmed.
                        s = line.Split('=');
                        if (s.Length > 1)
                            patientAge = s[1];
                    }
                    else if (line.Contains("Patient's Sex"))
                    //history	...	(0010,0040)[CS](Patient's Sex) = F
                    {
                        s = line.Split('=');
                        if (s.Length > 1)
                            patientSex = s[1];
                    }
                }
            }
            tr.Close();


        }
    }
}
