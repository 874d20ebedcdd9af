/*
 * Maps ATRIBUTOS_OPCIONES, the choices offered for attributes shown as combo boxes; each row is
 * one choice with its display text, tied to its attribute through Atributo.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("ATRIBUTOS_OPCIONES")]
    [Descripcion("Aca van las opciones de atributos que son del tipo combobox.")]
    [ClavePrimaria("PK_ATRIBUTOS_OPCIONES")]
    [ClaveForanea("FK_ATRIBUTOS_OPCIONES_ATRIBUTO", "ATRIBUTO", "ATRIBUTOS", "NUMERO")]

    public  class Atributos_OpcionesModel
    {
        /// <summary>
        /// Numero alone is the key, so option numbers are unique across all attributes, not counted
        /// per attribute.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        
        [Display(Name = "Atributo")]
        [Column("ATRIBUTO")]
        [IsForeignKey(Tabla = "ATRIBUTOS", Campo = "NUMERO")]
        public int Atributo { get; set; }
        
        [MaxLength(250)]
        [Display(Name = "Valor")]
        [Column("VALOR")]
        public string? Valor { get; set; }
        
    }
}
