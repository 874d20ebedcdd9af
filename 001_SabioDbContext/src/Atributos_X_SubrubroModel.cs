/*
 * Maps ATRIBUTOS_X_SUBRUBRO, a link table stating which attributes apply to each subrubro. The
 * composite key of Subrubro and Atributo admits each pair only once, and both columns are declared
 * as foreign keys, to SUBRUBROS_ART and ATRIBUTOS.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("ATRIBUTOS_X_SUBRUBRO")]
    [Descripcion("Define que atributos son los apropiados para cada subrubro")]
    [ClavePrimaria("PK_ATRIBUTOS_X_SUBRUBRO")]
    [ClaveForanea("FK_ATRIBUTOS_X_SUBRUBRO_ATRIBUTO", "ATRIBUTO", "ATRIBUTOS", "NUMERO")]
    [ClaveForanea("FK_ATRIBUTOS_X_SUBRUBRO_SUBRUBRO", "SUBRUBRO", "SUBRUBROS_ART", "NUMERO")]
    public class Atributos_X_SubrubroModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Subrubro")]
        [Column("SUBRUBRO")]
        [IsForeignKey(Tabla = "SUBRUBROS_ART", Campo = "NUMERO")]
        public short Subrubro { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Atributo")]
        [Column("ATRIBUTO")]
        [IsForeignKey(Tabla = "ATRIBUTOS", Campo = "NUMERO")]
        public int Atributo { get; set; }
        
    }
}
