// Stands in for the PMS.CT.CTCS DICOM toolkit (the maker's, not to be had here): the tags that
// ImageClasses reads, as (group << 16) | element.
namespace PMS.CT.CTCS.Definition
{
    public static class DicomDictionary
    {
        public const uint TRANSFER_SYNTAX_UID = 0x00020010;
        public const uint STUDY_DATE = 0x00080020;
        public const uint SERIES_DATE = 0x00080021;
        public const uint ACQUISITION_DATE = 0x00080022;
        public const uint ACQUISITION_DATETIME = 0x0008002A;
        public const uint STUDY_TIME = 0x00080030;
        public const uint SERIES_TIME = 0x00080031;
        public const uint MODALITY = 0x00080060;
        public const uint MANUFACTURER = 0x00080070;
        public const uint PATIENTS_NAME = 0x00100010;
        public const uint PATIENTS_SEX = 0x00100040;
        public const uint PATIENTS_AGE = 0x00101010;
        public const uint PATIENT_POSITION = 0x00185100;
        public const uint SERIES_INSTANCE_UID = 0x0020000E;
        public const uint IMAGE_POSITION_PATIENT = 0x00200032;
        public const uint SLICE_LOCATION = 0x00201041;
        public const uint ROWS = 0x00280010;
        public const uint COLUMNS = 0x00280011;
        public const uint PIXEL_SPACING = 0x00280030;
        public const uint RESCALE_INTERCEPT = 0x00281052;
        public const uint RESCALE_SLOPE = 0x00281053;
        public const uint PIXEL_DATA = 0x7FE00010;

        /// <summary>
        /// value representation of the binary tags read here, for data sets in implicit VR
        /// </summary>
        public static string ImplicitVR(uint tag)
        {
            return tag == ROWS || tag == COLUMNS ? "US" : "";
        }
    }
}
