/*
 * Holds one row's values, all required: Numero, Pedcab, a short Diasem, and the integers Forped,
 * Calmed and Cantid.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaePedlinFila
    {
        public int Numero { get; set; }

        public int Pedcab { get; set; }

        public short Diasem { get; set; }

        public int Forped { get; set; }

        public int Calmed { get; set; }

        public int Cantid { get; set; }
    }
}
