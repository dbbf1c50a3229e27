/*
 * Names four shapes, each pinned to an explicit integer value.
 */
namespace CitySim.CityPlay
{
    public enum RoadMode
    {
        Line = 0,
        LShape = 1,
        Box = 2,
        Grid = 3,
    }
}
