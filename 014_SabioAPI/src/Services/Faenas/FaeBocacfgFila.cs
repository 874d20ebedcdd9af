/*
 * Holds one row's values; a new instance starts with Activo as "S", Caldef as 1 and Usuenc null
 * until set.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeBocacfgFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public short Diaini { get; set; }

        public string Activo { get; set; } = "S";

        public int Caldef { get; set; } = 1;

        public short? Usuenc { get; set; }
    }
}
