/*
 * Holds one row's values: Numero, Semana, Cuenta, a short Diasem and Forped, plus a nullable short
 * Diafae that may be absent.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeOrifaeFila
    {
        public int Numero { get; set; }

        public int Semana { get; set; }

        public int Cuenta { get; set; }

        public short Diasem { get; set; }

        public int Forped { get; set; }

        public short? Diafae { get; set; }
    }
}
