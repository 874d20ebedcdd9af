/*
 * Holds one row's values; Semana and Feccar are required DateTime values, while Usucar, Usumod and
 * Fecmod are nullable and may stay unset.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaePedcabFila
    {
        public int Numero { get; set; }

        public DateTime Semana { get; set; }

        public int Cuenta { get; set; }

        public short? Usucar { get; set; }

        public DateTime Feccar { get; set; }

        public short? Usumod { get; set; }

        public DateTime? Fecmod { get; set; }
    }
}
