/*
 * Holds one row's values as three integers: Numero, Cuenta and Forped.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeMuloblFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public int Forped { get; set; }
    }
}
