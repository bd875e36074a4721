/*
 * Declares four named boundary choices: zero, reflected, periodic and continued.
 */
namespace ImageClasses
{
    public enum BoundaryType
    {
        zero,
        reflected,
        periodic,
        continued
    }
}
