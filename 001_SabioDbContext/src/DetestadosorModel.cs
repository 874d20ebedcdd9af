/*
 * Maps DETESTADOSOR, one state entry for a repair order, linking ORDEN_REPARACION to a state in
 * ESTADOSOR. The key is Numero alone.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Fecha and Hora store the date and the time in separate nullable columns, so a full moment
    /// needs both. Ordrep and Estado are non-nullable value types without Required, so they hold
    /// zero when never set.
    /// </summary>
    [Table("DETESTADOSOR")]
    [ClavePrimaria("PK_DETESTADOSOR")]
    [ClaveForanea("FK_DETESTAD_REFERENCE_ESTADOSO", "ESTADO", "ESTADOSOR", "NUMERO")]
    [ClaveForanea("FK_DETESTAD_REFERENCE_ORDEN_RE", "ORDREP", "ORDEN_REPARACION", "NUMERO")]
    public class DetestadosorModel
    {
        // Numero
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        // Ordrep
        [Display(Name = "Ordrep")]
        [Column("ORDREP")]
        [IsForeignKey(Tabla = "ORDEN_REPARACION", Campo = "NUMERO")]
        public int Ordrep { get; set; }

        // Fecha
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        // Estado
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [IsForeignKey(Tabla = "ESTADOSOR", Campo = "NUMERO")]
        public short Estado { get; set; }

        // Hora
        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }
    }
}
