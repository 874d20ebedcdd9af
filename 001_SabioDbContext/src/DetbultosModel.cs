/*
 * Maps one row of DETBULTOS, which links a package header in BULTOS to a line in DETMOVNOCONART
 * and holds the quantity packed from that line. Numbul and Numdet together form the primary key,
 * so a given line appears at most once per package.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// The key is declared in NUMDET,NUMBUL order rather than property order. Deleting a BULTOS row
    /// cascades to its detail rows.
    /// </summary>
    [Table("DETBULTOS")]
    [Descripcion("Es el detalle de cada bulto, donde apunta a la linea del pedido a despachar y la cabecera del bulto.")]
    [ClavePrimaria("PK_DETBULTOS", Columnas = "NUMDET,NUMBUL")]
    [ClaveForanea("FK_DETBULTOS_BULTO", "NUMBUL", "BULTOS", "NUMINT",AlBorrar = "CASCADE")]
    [ClaveForanea("FK_DETBULTOS_DETNOC", "NUMDET", "DETMOVNOCONART", "NUMINT")]
    public class DetbultosModel
    {
        // Numbul
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numbul")]
        [Column("NUMBUL")]
        [IsForeignKey(Tabla = "BULTOS", Campo = "NUMINT")]
        public int Numbul { get; set; }

        // Numdet
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numdet")]
        [Column("NUMDET")]
        [IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
        public int Numdet { get; set; }

        // Cantid
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public decimal? Cantid { get; set; }
    }
}
