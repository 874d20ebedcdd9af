/*
 * Maps the TIENDA_ANUNCIOS table, where each row is one announcement keyed by an integer Numero. A
 * row holds the announcement's section grouping and title, its text, an optional image stored as
 * raw bytes, a link, display flags, an optional Desde/Hasta time window and an optional client
 * category. The class only declares columns; the code that reads these rows decides how the
 * window, flags and category are applied when showing announcements.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Only Numero is required. Every other column is nullable, so a row may have no image, no
    /// link, or an open-ended window when Desde or Hasta is null. Its description says
    /// Seccion_Orden groups and orders announcements by ranges, so 1500 and 1999 share the 1000 to
    /// 2000 group and are ordered by value within it. Text fields are capped at 100 characters and
    /// the link at 2048, while the image has no length limit.
    /// </summary>
    [Table(@"TIENDA_ANUNCIOS")]
    [ClavePrimaria("PK_TIENDA_ANUNCIOS")]

    public class Tienda_AnunciosModel
    {
        /// <summary>
        /// Número
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Seccion_Orden
        /// </summary>
        [Display(Name = "Seccion_Orden")]
        [Column("SECCION_ORDEN")]
        [Descripcion("DES:Agrupa y ordena anuncios por rangos ejemplo de 1000 a 2000 los flyers de 2000 a 3000 noticias etc")]
        public int? Seccion_Orden { get; set; }

        /// <summary>
        /// Seccion_Titulo
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Seccion_Titulo")]
        [Column("SECCION_TITULO")]
        public string? Seccion_Titulo { get; set; }

        /// <summary>
        /// Anuncio_Texto
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Anuncio_Texto")]
        [Column("ANUNCIO_TEXTO")]
        public string? Anuncio_Texto { get; set; }

        /// <summary>
        /// Anuncio_Imagen
        /// </summary>
        [Display(Name = "Anuncio_Imagen")]
        [Column("ANUNCIO_IMAGEN")]
        public byte[]? Anuncio_Imagen { get; set; }

        /// <summary>
        /// Anuncio_Link
        /// </summary>
        [MaxLength(2048)]
        [Display(Name = "Anuncio_Link")]
        [Column("ANUNCIO_LINK")]
        public string? Anuncio_Link { get; set; }

        /// <summary>
        /// Nueva_Ventana
        /// </summary>
        [Display(Name = "Nueva_Ventana")]
        [Column("NUEVA_VENTANA")]
        [Descripcion("TIP:Boolean")]
        public bool? Nueva_Ventana { get; set; }

        /// <summary>
        /// Desde
        /// </summary>
        [Display(Name = "Desde")]
        [Column("DESDE")]
        [Firebird("TIMESTAMP")]
        public DateTime? Desde { get; set; }

        /// <summary>
        /// Hasta
        /// </summary>
        [Display(Name = "Hasta")]
        [Column("HASTA")]
        [Firebird("TIMESTAMP")]
        public DateTime? Hasta { get; set; }

        /// <summary>
        /// Espopup
        /// </summary>
        [Display(Name = "Espopup")]
        [Column("ESPOPUP")]
        [Descripcion("TIP:Boolean")]
        public bool? Espopup { get; set; }

        /// <summary>
        /// Descartable
        /// </summary>
        [Display(Name = "Descartable")]
        [Column("DESCARTABLE")]
        [Descripcion("TIP:Boolean")]
        public bool? Descartable { get; set; }

        /// <summary>
        /// Categoria
        /// </summary>
        [Display(Name = "Categoria")]
        [Column("CATEGORIA")]
        [Descripcion("DES:Opcional numero de categoria de cliente que puede ver el anuncio")]
        public int? Categoria { get; set; }
    }
}
