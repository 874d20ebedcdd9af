/*
 * Holds one row's values; Famili and Etapa start empty, Diasof is a short, and Descri has no
 * initial value, so it stays null until set.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Faenas
{
    internal sealed class FaePlazoFila
    {
        public int Numero { get; set; }

        public string Famili { get; set; } = "";

        public string Etapa { get; set; } = "";

        public short Diasof { get; set; }

        public string Descri { get; set; }
    }
}
