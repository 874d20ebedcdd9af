/*
 * Holds one row's values; Nombre starts empty and Activo starts as "S" on a new instance.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaeCalmedFila
    {
        public int Numero { get; set; }

        public string Nombre { get; set; } = "";

        public string Activo { get; set; } = "S";
    }
}
