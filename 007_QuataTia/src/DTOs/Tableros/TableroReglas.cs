using System.Collections.Generic;

namespace QuataTia.DTOs.Tableros
{
    /// <summary>Constantes compartidas de los tableros.</summary>
    public static class TableroReglas
    {
        /// <summary>
        /// Prefix of board codes.
        /// </summary>
        public const string PrefijoCodigo = "TABLERO-";
        public const string Formulario = "Tablero";
        /// <summary>El permiso para diseñar tableros.</summary>
        public const string PermisoDisenar = "ABMTABLERO";
        /// <summary>
        /// The shortest refresh interval allowed, in minutes.
        /// </summary>
        public const int MinutosMinimos = 15;
        public const int DiasParaDormir = 14;
        /// <summary>El ancho de la grilla, en columnas.</summary>
        public const int Columnas = 12;
        /// <summary>Los intervalos de actualización que se ofrecen, en minutos.</summary>
        public static readonly IReadOnlyList<int> MinutosOfrecidos = new[] { 15, 30, 60, 120, 240 };
    }
}
