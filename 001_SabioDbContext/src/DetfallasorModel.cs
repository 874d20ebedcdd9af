/*
 * Maps DETFALLASOR, one fault recorded against a repair order, linking ORDEN_REPARACION to a fault
 * in FALLAS. It also holds optional free text of up to 250 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Numero alone is the key, so nothing here stops the same fault from being listed twice for
    /// one order. Numfal is a short, while Ordrep is an int.
    /// </summary>
    [Table("DETFALLASOR")]
    [ClavePrimaria("PK_DETFALLASOR")]
    [ClaveForanea("FK_DETFALLA_REFERENCE_FALLAS", "NUMFAL", "FALLAS", "NUMERO")]
    [ClaveForanea("FK_DETFALLA_REFERENCE_ORDEN_RE", "ORDREP", "ORDEN_REPARACION", "NUMERO")]
    public class DetfallasorModel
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

        // Numfal
        [Display(Name = "Numfal")]
        [Column("NUMFAL")]
        [IsForeignKey(Tabla = "FALLAS", Campo = "NUMERO")]
        public short Numfal { get; set; }

        // Descri
        [MaxLength(250)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }
    }
}
