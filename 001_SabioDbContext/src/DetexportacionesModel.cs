/*
 * Maps DETEXPORTACIONES, one file produced by a custom export in EXPORTACIONES, keyed on Numero.
 * Each row carries the output name and file, a numeric type, optional query text, a field
 * separator and a header flag.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Numexp, Nombre, Archiv and Tipo are required, while Sql, Separa and Sincab may be null.
    /// Separa allows at most five characters. Sincab carries its own Descripcion tag at property
    /// level, apart from the table description here.
    /// </summary>
    [Table("DETEXPORTACIONES")]
    [Descripcion("Son los archivos generados en la exportacion a medida.")]
    [ClavePrimaria("PK_DETEXPORTACIONES")]
    [ClaveForanea("FK_DET_EXP", "NUMEXP", "EXPORTACIONES", "NUMERO")]
    public class DetexportacionesModel
    {
        // Numero
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        // Numexp
        [Required]
        [Display(Name = "Numexp")]
        [Column("NUMEXP")]
        [IsForeignKey(Tabla = "EXPORTACIONES", Campo = "NUMERO")]
        public int Numexp { get; set; }

        // Nombre
        [Required]
        [MaxLength(50)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        // Archiv
        [Required]
        [MaxLength(50)]
        [Display(Name = "Archiv")]
        [Column("ARCHIV")]
        public string Archiv { get; set; }

        // Tipo
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public int Tipo { get; set; }

        // Sql
        [MaxLength(10242)]
        [Display(Name = "Sql")]
        [Column("SQL")]
        public string Sql { get; set; }

        // Separa
        [MaxLength(5)]
        [Display(Name = "Separa")]
        [Column("SEPARA")]
        public string Separa { get; set; }

        // Sincab
        [Display(Name = "Sincab")]
        [Column("SINCAB")]
        [Descripcion("TIP:Boolean")]
        public bool? Sincab { get; set; }
    }
}
