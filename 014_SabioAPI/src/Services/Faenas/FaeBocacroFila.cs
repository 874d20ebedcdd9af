/*
 * Holds one row's values; Forped is a required int, while Diafae is a nullable short that may be
 * left unset.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeBocacroFila
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public short Diasem { get; set; }

        public int Forped { get; set; }

        public short? Diafae { get; set; }
    }
}
