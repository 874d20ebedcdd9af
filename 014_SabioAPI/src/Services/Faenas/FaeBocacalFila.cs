/*
 * Holds one row of three integer values, Numero, Cuenta and Calmed, with no initial values set.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeBocacalFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public int Calmed { get; set; }
    }
}
