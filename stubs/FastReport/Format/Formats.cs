// Stand-in for FastReport (not served): the display formats a text object carries (general, number, currency, date).
namespace FastReport.Format
{
    /// <summary>
    /// These formats only carry settings here; unlike FastReport's formats, none of them formats a
    /// value.
    /// </summary>
    public abstract class FormatBase
    {
    }

    public class GeneralFormat : FormatBase
    {
    }

    public class NumberFormat : FormatBase
    {
        public bool UseLocale { get; set; } = true;
        public int DecimalDigits { get; set; } = 2;
        public string DecimalSeparator { get; set; } = ".";
        public string GroupSeparator { get; set; } = ",";
        public int NegativePattern { get; set; }
    }

    public class CurrencyFormat : FormatBase
    {
        public bool UseLocale { get; set; } = true;
        public int DecimalDigits { get; set; } = 2;
        public string DecimalSeparator { get; set; } = ".";
        public string GroupSeparator { get; set; } = ",";
        public string CurrencySymbol { get; set; } = "$";
        public int PositivePattern { get; set; }
        public int NegativePattern { get; set; }
    }

    public class DateFormat : FormatBase
    {
        public string Format { get; set; } = "d";
    }
}
