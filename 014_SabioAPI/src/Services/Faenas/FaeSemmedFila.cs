/*
 * Holds one row's integer values; Calmed starts at 1 on a new instance and the others start at
 * zero.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeSemmedFila
    {
        public int Numero { get; set; }

        public int Semana { get; set; }

        public int Cuenta { get; set; }

        public int Medped { get; set; }

        public int Calmed { get; set; } = 1;
    }
}
