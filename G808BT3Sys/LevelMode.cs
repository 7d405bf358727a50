/*
 * Two level-mode enums: sequential codes ending in Unknown, and legacy codes using each
 * inch-fraction's denominator.
 */
namespace G808BT3Sys
{
    public enum LevelMode
    {
        Tenth = 0,
        Sixth = 1,
        Quarter = 2,
        Third = 3,
        Unknown = 4,
    }

    public enum LevelModeLegacy
    {
        Sixth_inch = 6,
        Quarter_inch = 4,
        Third_inch = 3,
        G806 = 8,
        Tenth_inch = 10
    }
}
