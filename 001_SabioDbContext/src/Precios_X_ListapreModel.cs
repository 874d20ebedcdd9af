/*
 * Maps one row of the PRECIOS_X_LISTAPRE table onto plain properties, each bound to a column by
 * its Column attribute, with the key and foreign key names carried by class attributes. The key
 * spans Lista, Codart and Fecvig, so one article can hold several prices in the same list, one per
 * date. The class computes nothing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    /// <summary>
    /// Deleting or updating an ARTICULOS code cascades to these rows, while the LISTA foreign key
    /// names no action.
    /// </summary>
    [Table("PRECIOS_X_LISTAPRE")]
    [Descripcion("Son las excepciones de precio por cada articulo, lista y fecha de vigencia.")]
    [ClavePrimaria("PK_PRECIOSXLISTA")]
    [ClaveForanea("FK_PRECIOS_X_LISTAPRE_CODART", "CODART", "ARTICULOS", "CODIGO", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_PRECIOS_X_LISTAPRE_LISTA", "LISTA", "LISTAPRECIOS", "NUMERO")]
    public class Precios_X_ListapreModel
    {
        /// <summary>
        /// As a non-nullable short, Required never fails here, and an unset Lista is 0.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Lista")]
        [Column("LISTA")]
        [IsForeignKey(Tabla = "LISTAPRECIOS", Campo = "NUMERO")]
        public short Lista { get; set; }

        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string? Codart { get; set; }

        [Display(Name = "Precio")]
        [Column("PRECIO")]
        [Firebird("MONTOS")]
        public decimal? Precio { get; set; }

        [Display(Name = "Comisi")]
        [Column("COMISI")]
        [Firebird("PORCENTAJES")]
        public decimal? Comisi { get; set; }

        [Display(Name = "Maxbon")]
        [Column("MAXBON")]
        [Firebird("PORCENTAJES")]
        public decimal? Maxbon { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue, not null; the Defecto argument is
        /// the quoted literal 'NOW'.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Fecvig")]
        [Column("FECVIG")]
        [Defecto("'NOW'")]
        public DateTime Fecvig { get; set; }

        [MaxLength(20)]
        [Display(Name = "Strbon")]
        [Column("STRBON")]
        public string? Strbon { get; set; }

        [Display(Name = "Bonifi")]
        [Column("BONIFI")]
        [Firebird("PORCENTAJES")]
        public decimal? Bonifi { get; set; }

        [MaxLength(20)]
        [Display(Name = "Struti")]
        [Column("STRUTI")]
        public string? Struti { get; set; }

        [Display(Name = "Poruti")]
        [Column("PORUTI")]
        [Firebird("PORCENTAJES")]
        public decimal? Poruti { get; set; }
    }
}
