/*
 * Holds one row's values: three numbers, Numero, Cuenta and a short Diasem.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeBocadiaFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public short Diasem { get; set; }
    }
}
