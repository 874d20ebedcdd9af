/*
 * Maps FAMILIAS_ARTICULOS, which links an origin article to a destination article under a family
 * type from FAMILIAS_TIPO. The primary key spans four columns, TIPO, ORIGEN, DESTINO and ORDEN, so
 * the same article pair can repeat under another type or order. Both article references cascade on
 * update, so a change to ARTICULOS.CODIGO carries into these rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Detalle de grupos de familias.
    /// </summary>
    [Table("FAMILIAS_ARTICULOS")]
    [Descripcion("Detalle de grupos de familias de articulos por tipo, ejemplo relacionados, equivalencias, etc")]
    [ClavePrimaria("PK_FAMILIAS_ARTICULOS")]
    [ClaveForanea("FK_FAMILIAS_ARTICULOS_DESTIN", "DESTINO", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_FAMILIAS_ARTICULOS_ORIGEN", "ORIGEN", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_FAMILIAS_ARTICULOS_TIPO", "TIPO", "FAMILIAS_TIPO", "NUMERO")]
    [Indice("IDX_FAMILIAS_ART_DESCRI", "DESCRI")]
    public class Familias_ArticulosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [IsForeignKey(Tabla = "FAMILIAS_TIPO", Campo = "NUMERO")]
        public Int16 Tipo { get; set; }

        /// <summary>
        /// ORIGEN and DESTINO both reference ARTICULOS.CODIGO, through separate constraints.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Origen")]
        [Column("ORIGEN")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public String Origen { get; set; }

        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Destino")]
        [Column("DESTINO")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public String Destino { get; set; }

        /// <summary>
        /// Part of the key, yet it has a database default of 0; an unset C# Int16 is also 0.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        [Defecto("0")]
        public Int16 Orden { get; set; }

        /// <summary>
        /// Indexed by IDX_FAMILIAS_ART_DESCRI for lookup; the index is not unique.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public String Descri { get; set; }
    }
}
