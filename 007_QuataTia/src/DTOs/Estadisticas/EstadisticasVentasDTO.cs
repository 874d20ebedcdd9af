/*
 * Describes one entity's sales quantity and amount, with optional growth and prior-period figures
 * for comparison.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Estadisticas
{
    public class EstadisticasVentasDTO
    {
        /// <summary>
        /// Required also rejects the empty-string defaults, so validation fails when these three
        /// identifying strings are left unset.
        /// </summary>
        [Required]
        public string TipoEntidad { get; set; } = string.Empty;

        [Required]
        public string IdEntidad { get; set; } = string.Empty;

        [Required]
        public string NombreEntidad { get; set; } = string.Empty;

        public decimal Cantidad { get; set; }
        public decimal Monto { get; set; }

        public decimal? Crecimiento { get; set; }
        public ComparativaDTO? Comparativa { get; set; }
    }

    public class ComparativaDTO
    {
        public decimal CantidadAnterior { get; set; }
        public decimal MontoAnterior { get; set; }
    }
}
