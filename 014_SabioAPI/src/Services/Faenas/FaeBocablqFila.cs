/*
 * Holds one row's values: Numero, Cuenta and a short Diasem, plus a Forped that may be null.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeBocablqFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public short Diasem { get; set; }

        public int? Forped { get; set; }
    }
}
