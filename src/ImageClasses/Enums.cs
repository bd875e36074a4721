namespace ImageClasses
{
    public enum ImageType
    {
        block8,
        block16,
        slices1,
        slices8,
        slices16,
        slices24,
        cubes8,
        cubes16,
        lines8,
        lines16,
        floatBlock,
        floatSlices,
        floatCubes,
        hash
    }

    /// <summary>
    /// possible resampling modes, Sub &lt; x &gt;: subsampling by factor x, Iso&lt; x &gt;: subsampling by factor x with low pass filter
    /// </summary>
    public enum SubsamplingMode
    {
        /// <summary>
        /// Sub and Iso members alternate for each factor in turn. Sub12 is declared first, so it is
        /// the value of an unset or default SubsamplingMode.
        /// </summary>
        Sub12,
        Iso12,
        Sub23,
        Iso23,
        Sub34,
        Iso34,
        Sub45,
        Iso45,
    }

    public enum InterpolationType
    {
        nearestNeighbor,
        trilinear,
        tricubic,
        triquadratic,
        Catmull_Rom,
        Franz_quadratic_cubic
    }

    public enum ImageEncoding
    {
        BigEndian,
        LittleEndian
    }

    public enum AxialMode
    {
        axial,
        coronal,
        sagittal
    }
}
