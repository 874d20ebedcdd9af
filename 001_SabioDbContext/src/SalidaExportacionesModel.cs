/*
 * Maps a SALIDAEXPORTACIONES row, one field of a plain-text export, linked by NUMDET to
 * DETEXPORTACIONES. Each row carries its CAMPO, NOMBRE and TIPO, the DESDE and HASTA values, a
 * FORMAT string and configuration read only by the web ERP.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es la definicion de espacios en salidas de exportaciones a texto planos.
    /// </summary>
    [Table("SALIDAEXPORTACIONES")]
    [Descripcion(texto: "Es la definicion de espacios en salidas de exportaciones a texto planos.")]
    [ClavePrimaria("PK_SALIDAEXPORTACIONES")]
    [ClaveForanea("FK_SAL_DETEXP", "NUMDET", "DETEXPORTACIONES", "NUMERO")]
    public class SalidaexportacionesModel
    {
        #region =================================================== Properties
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int32 Numero { get; set; }

        /// <summary>
        /// An Int32 is 0 when unset and never null, so [Required] adds no check here beyond the
        /// type.
        /// </summary>
        [Required]
        [Display(Name = "Numdet")]
        [Column("NUMDET")]
        [IsForeignKey(Tabla = "DETEXPORTACIONES", Campo = "NUMERO")]
        public Int32 Numdet { get; set; }

        /// <summary>
        /// On strings, [Required] by default rejects null, empty and whitespace-only values, so
        /// CAMPO, NOMBRE and TIPO must each hold text of at most 50 characters.
        /// </summary>
        [Required]
        [MaxLength(50)]
        [Display(Name = "Campo")]
        [Column("CAMPO")]
        public string Campo { get; set; }

        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public Int32? Orden { get; set; }

        [Required]
        [MaxLength(50)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Required]
        [MaxLength(50)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public string Tipo { get; set; }

        /// <summary>
        /// Desde and Hasta are independent nullable ints, so either, both or neither may be set.
        /// </summary>
        [Display(Name = "Desde")]
        [Column("DESDE")]
        public Int32? Desde { get; set; }

        [Display(Name = "Hasta")]
        [Column("HASTA")]
        public Int32? Hasta { get; set; }

        [MaxLength(50)]
        [Display(Name = "Format")]
        [Column("FORMAT")]
        public string Format { get; set; }

        /// <summary>
        /// MaxLength(2147483647) is int.MaxValue, so this declares no practical length limit.
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Configuración web")]
        [Column("CONFIGWEB")]
        [Descripcion(texto: "LBL:Configuración web\nDES:Lo que sólo usa el ERP web. JSON; el escritorio no lo lee.")]
        public string Configweb { get; set; }

        #endregion Properties
    }
}
