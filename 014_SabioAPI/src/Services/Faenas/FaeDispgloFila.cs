/*
 * Holds one row's values: Numero, a short Diasem and an integer Forped.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeDispgloFila
    {
        public int Numero { get; set; }

        public short Diasem { get; set; }

        public int Forped { get; set; }
    }
}
