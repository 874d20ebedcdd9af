/*
 * Maps a SUBRUBROS_ART row, a subdivision of one RUBROS_ART entry reached through RUBRO, with a
 * name indexed by IDX_SUBRUBROS_ART_NOMBRE, a decimal FACTOR, the Comput flag and a formula text
 * of up to 250 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el maestro de subrubros de articulos.
    /// </summary>
    [Table("SUBRUBROS_ART")]
    [Descripcion(texto: "Es el maestro de subrubros de articulos.")]
    [ClavePrimaria("PK_SUBRUBROS_ART")]
    [ClaveForanea("FK_SUBRUBRO_REFERENCE_RUBROS_A", "RUBRO", "RUBROS_ART", "NUMERO")]
    [Indice("IDX_SUBRUBROS_ART_NOMBRE", "NOMBRE")]
    public class Subrubros_ArtModel
    {
        #region =================================================== Properties
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Int16 and not nullable, matching the type of Rubros_ArtModel.Numero; an unset value is
        /// 0, so every subrubro carries some RUBRO value.
        /// </summary>
        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        [IsForeignKey(Tabla = "RUBROS_ART", Campo = "NUMERO")]
        public Int16 Rubro { get; set; }

        /// <summary>
        /// The Firebird attribute names the TASAS type for this column, while the CLR value is a
        /// nullable decimal.
        /// </summary>
        [Display(Name = "Factor")]
        [Column("FACTOR")]
        [Firebird(nombreTipo: "TASAS")]
        public decimal? Factor { get; set; }

        [Display(Name = "Computa Ventas")]
        [Column("COMPUT")]
        [Descripcion(texto: "TIP:Boolean\nLBL:Computa Ventas")]
        public bool? Comput { get; set; }

        [MaxLength(250)]
        [Display(Name = "Fórmula")]
        [Column("FORMUL")]
        public string Formul { get; set; }

        #endregion Properties
    }
}
