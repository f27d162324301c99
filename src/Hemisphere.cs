/*
 * Declares an enum with exactly two hemisphere values.
 */
namespace CivilizationServer
{
    /// <summary>
    /// Northern is zero, so it is the default value.
    /// </summary>
    public enum Hemisphere { Northern, Southern };
}
