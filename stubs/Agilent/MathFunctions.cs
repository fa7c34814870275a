// Stand-in for the maker's Agilent.Physics.BasicMath library: only the member that ExternalMixerUSB calls.
namespace Agilent.Physics.BasicMath
{
    public static class MathFunctions
    {
        /// <summary>
        /// The straight line through (x1, y1) and (x2, y2), evaluated at x.
        /// </summary>
        public static double LinearInterpolate(double x1, double y1, double x2, double y2, double x)
        {
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }
    }
}
