/*
 * Holds one row's values; a new instance starts with Nombre and Famili empty, Exmult and Usamult
 * as "N", Activo as "S", Tipdes null, and the other numbers at zero.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeForpedFila
    {
        public int Numero { get; set; }

        public string Nombre { get; set; } = "";

        public string Famili { get; set; } = "";

        public string Exmult { get; set; } = "N";

        public string Usamult { get; set; } = "N";

        public int Multval { get; set; }

        public int Multmin { get; set; }

        public string Activo { get; set; } = "S";

        public int? Tipdes { get; set; }

        public short Orden { get; set; }
    }
}
