/*
 * Maps ATRIBUTOS_X_RUBRO, a link table stating which attributes apply to each rubro. The composite
 * key of Rubro and Atributo allows each pair only once, and both columns are declared as foreign
 * keys to RUBROS_ART and ATRIBUTOS.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("ATRIBUTOS_X_RUBRO")]
    [Descripcion("Define que atributos son los apropiados para cada rubro")]
    [ClavePrimaria("PK_ATRIBUTOS_X_RUBRO")]
    [ClaveForanea("FK_ATRIBUTOS_X_RUBRO_ATRIBUTO", "ATRIBUTO", "ATRIBUTOS", "NUMERO")]
    [ClaveForanea("FK_ATRIBUTOS_X_RUBRO_RUBRO", "RUBRO", "RUBROS_ART","NUMERO")]
    public class Atributos_X_RubroModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        [IsForeignKey(Tabla = "RUBROS_ART", Campo = "NUMERO")]
        public short Rubro { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Atributo")]
        [Column("ATRIBUTO")]
        [IsForeignKey(Tabla = "ATRIBUTOS", Campo = "NUMERO")]
        public int Atributo { get; set; }
        
    }
}
