/*
 * Maps DETIMPORTACIONES, a detail row that ties an import in IMPORTACIONES to a file in
 * ARCHIVOSIMP, keyed on Numero.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Both foreign keys are required integers and are separate single-column references. Tabla and
    /// Accion are optional text of up to 20 characters each, and Orden is a nullable integer.
    /// </summary>
    [Table("DETIMPORTACIONES")]
    [ClavePrimaria("PK_DETIMPORTACIONES")]
    [ClaveForanea("FK_DETIMPORTACIONES_ARCHIVO", "NUMARC", "ARCHIVOSIMP", "NUMERO")]
    [ClaveForanea("FK_DETIMPORTACIONES_IMP", "NUMIMP", "IMPORTACIONES", "NUMERO")]
    public class DetimportacionesModel
    {
        // Numero
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        // Numimp
        [Required]
        [Display(Name = "Numimp")]
        [Column("NUMIMP")]
        [IsForeignKey(Tabla = "IMPORTACIONES", Campo = "NUMERO")]
        public int Numimp { get; set; }

        // Numarc
        [Required]
        [Display(Name = "Numarc")]
        [Column("NUMARC")]
        [IsForeignKey(Tabla = "ARCHIVOSIMP", Campo = "NUMERO")]
        public int Numarc { get; set; }

        // Tabla
        [MaxLength(20)]
        [Display(Name = "Tabla")]
        [Column("TABLA")]
        public string Tabla { get; set; }

        // Accion
        [MaxLength(20)]
        [Display(Name = "Accion")]
        [Column("ACCION")]
        public string Accion { get; set; }

        // Orden
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public int? Orden { get; set; }
    }
}
