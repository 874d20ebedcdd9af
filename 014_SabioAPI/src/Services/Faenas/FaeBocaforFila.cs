/*
 * Holds one row's three integer values, Numero, Cuenta and Forped.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeBocaforFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public int Forped { get; set; }
    }
}
