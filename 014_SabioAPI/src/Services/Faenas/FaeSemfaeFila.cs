/*
 * Holds one row's values: Numero, an integer Semana and a short Diasem.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeSemfaeFila
    {
        public int Numero { get; set; }

        public int Semana { get; set; }

        public short Diasem { get; set; }
    }
}
