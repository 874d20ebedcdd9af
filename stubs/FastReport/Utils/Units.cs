// Stand-in for FastReport (not served): the unit sizes in report pixels (96 a inch), as FastReport defines them.
namespace FastReport.Utils
{
    public static class Units
    {
        public const float Millimeters = 3.78f;
        public const float Centimeters = 37.8f;
        public const float Inches = 96f;
        public const float TenthsOfInch = 9.6f;
        public const float HundrethsOfInch = 0.96f;
    }
}
