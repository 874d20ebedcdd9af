/*
 * Describes a boning type used by livestock loads and returns lists of them, with static helpers
 * that check a media share, label a family code and derive the CARE flag from a name. Flags stored
 * as "S"/"N" strings are exposed as booleans through read-only properties.
 */
using System;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class HaciendaTipoDesposteDTO
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string IncluyeCare { get; set; } = "S";
        public decimal Merma { get; set; }
        public string UsaPedido { get; set; } = "S";
        public string Familia { get; set; } = "D";
        /// <summary>
        /// EsMultiplo and EsParaPedido are true only for exactly "S"; a lowercase "s" or a padded
        /// value reads as false.
        /// </summary>
        public bool EsMultiplo { get { return UsaMultiplo == "S"; } }
        /// <summary>
        /// A null or blank Familia counts the same as "D", so EsParaHacienda is true for all three.
        /// </summary>
        public bool EsParaHacienda { get { return string.IsNullOrWhiteSpace(Familia) || Familia == "D"; } }
        public bool EsParaPedido { get { return UsaPedido == "S"; } }
        public int PartMedia { get; set; } = 100;
        public string UsaMultiplo { get; set; } = "N";
        public int Multiplo { get; set; }
        public int Minimo { get; set; }

        /// <summary>
        /// Accepts only the quarter steps 25, 50, 75 and 100; for example, 60 or 0 returns false.
        /// </summary>
        public static bool PartMediaValida(int valor)
        {
            switch (valor)
            {
                case 25: case 50: case 75: case 100:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Trims and upper-cases the code before matching, so " q " gives "Cuarteo". Null, blank,
        /// "D" and any unknown code fall through to "Desposte".
        /// </summary>
        public static string TextoFamilia(string? famili)
        {
            switch ((famili ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "C": return "Colgado";
                case "M": return "Media";
                case "Q": return "Cuarteo";
                default: return "Desposte";
            }
        }

        public static string IncluyeCareDesdeNombre(string? nombre)
        {
            // Uses a case-insensitive substring search, so "Desposte Care" and "SINCARE" both give
            // "S". Null is treated as empty and gives "N".
            return (nombre ?? string.Empty).Contains("CARE", StringComparison.OrdinalIgnoreCase) ? "S" : "N";
        }
    }

    public class HaciendaTipoDesposteListadoResponseDTO : ResponseModelDTO
    {
        public bool PuedeGrabar { get; set; }
        public System.Collections.Generic.List<HaciendaTipoDesposteDTO> Tipos { get; set; } = new();
    }

    public class FaenasGestionDetalleResponseDTO : ResponseModelDTO
    {
        public HaciendaCargaDetalleDTO Carga { get; set; } = null!;
        public bool PuedeGrabar { get; set; }
        public System.Collections.Generic.List<HaciendaTipoDesposteDTO> TiposDesposte { get; set; } = new();
    }
}
