/*
 * Holds one row's values; a new instance starts with Nombre empty, Usaped as "S", Famili as "D",
 * Usamult as "N" and Partmed at 100, while Merma is a decimal.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeTipDesposteFila
    {
        public int Numero { get; set; }

        public string Nombre { get; set; } = string.Empty;

        public decimal Merma { get; set; }

        public string Usaped { get; set; } = "S";

        public string Famili { get; set; } = "D";

        public string Usamult { get; set; } = "N";

        public int Multval { get; set; }

        public int Multmin { get; set; }

        public int Partmed { get; set; } = 100;
    }
}
