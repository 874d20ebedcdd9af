/*
 * Holds one row's values: three integers, Numero, Forori and Foralt, and a Grupo string that
 * starts empty.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeForcompFila
    {
        public int Numero { get; set; }

        public int Forori { get; set; }

        public int Foralt { get; set; }

        public string Grupo { get; set; } = "";
    }
}
