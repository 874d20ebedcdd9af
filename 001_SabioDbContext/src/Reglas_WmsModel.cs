/*
 * Maps a row of REGLAS_WMS, which ties an article code, a location number and a TIPOCOM type
 * together under an int key Numero, each of the three checked by a named foreign key. The
 * ClaveUnica attribute names a unique key on CODART,UBICAR, allowing at most one row per article
 * and location pair.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
namespace SabioDbContext
{
    [Table("REGLAS_WMS")]
    [Descripcion("Son las reglas de busqueda de la posicion al enviar a preparar un pedido a los pickeadores.")]
    [ClavePrimaria("PK_REGLAS_WMS")]
    [ClaveUnica("UNQ1_REGLAS_WMS", "CODART,UBICAR")]
    [ClaveForanea("FK_REGLAS_WMS_CODART", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_REGLAS_WMS_TIPO", "TIPO", "TIPOCOM", "NUMERO")]
    [ClaveForanea("FK_REGLAS_WMS_UBICAR", "UBICAR", "UBICACIONES_ART", "NUMERO")]
    public class Reglas_WmsModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [IsForeignKey(Tabla = "TIPOCOM", Campo = "NUMERO")]
        public short Tipo { get; set; }

        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string? Codart { get; set; }

        [Required]
        [Display(Name = "Ubicar")]
        [Column("UBICAR")]
        [IsForeignKey(Tabla = "UBICACIONES_ART", Campo = "NUMERO")]
        public int Ubicar { get; set; }

        /// <summary>
        /// Desde and Hasta are both nullable, and nothing in this class checks that Desde is not
        /// greater than Hasta.
        /// </summary>
        [Display(Name = "Desde")]
        [Column("DESDE")]
        [Firebird("MONTOS")]
        public decimal? Desde { get; set; }

        [Display(Name = "Hasta")]
        [Column("HASTA")]
        [Firebird("MONTOS")]
        public decimal? Hasta { get; set; }

        [Display(Name = "Priori")]
        [Column("PRIORI")]
        public short? Priori { get; set; }
    }
}
