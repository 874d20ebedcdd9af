/*
 * Maps USECASE rows keyed by Codigo. Beside Descri and Label, a row holds Rama, Esnodo and Nodo,
 * Formul with its Parame, two images, Webmnu and Weburl, an Oculta flag and a Config of up to
 * 10240 characters. Every column except Codigo is optional.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Casos de uso del sistema: cada opcion del menu.
    /// </summary>
    [Table("USECASE")]
    [ClavePrimaria("PK_USECASE")]
    public class UsecaseModel
    {
        /// <summary>
        /// Codigo has the same 10-character width as Casous in PerusuariosModel and Nodo in this
        /// class.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(10)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        /// <summary>
        /// Bloque, Esnodo and Oculta are bool?, so code that reads them must handle null apart from
        /// false.
        /// </summary>
        [Display(Name = "Bloque")]
        [Column("BLOQUE")]
        public bool? Bloque { get; set; }

        [MaxLength(20)]
        [Display(Name = "Rama")]
        [Column("RAMA")]
        public string Rama { get; set; }

        [MaxLength(40)]
        [Display(Name = "Label")]
        [Column("LABEL")]
        public string Label { get; set; }

        [Display(Name = "Esnodo")]
        [Column("ESNODO")]
        public bool? Esnodo { get; set; }

        [MaxLength(10)]
        [Display(Name = "Nodo")]
        [Column("NODO")]
        public string Nodo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Formul")]
        [Column("FORMUL")]
        public string Formul { get; set; }

        /// <summary>
        /// Validation checks the MaxLength values here; for example, a Parame of 2049 characters
        /// fails its MaxLength check.
        /// </summary>
        [MaxLength(2048)]
        [Display(Name = "Parame")]
        [Column("PARAME")]
        public string Parame { get; set; }

        [MaxLength(40)]
        [Display(Name = "Image1")]
        [Column("IMAGE1")]
        public string Image1 { get; set; }

        [MaxLength(40)]
        [Display(Name = "Image2")]
        [Column("IMAGE2")]
        public string Image2 { get; set; }

        [Display(Name = "Oculta")]
        [Column("OCULTA")]
        public bool? Oculta { get; set; }

        [MaxLength(40)]
        [Display(Name = "Webmnu")]
        [Column("WEBMNU")]
        public string Webmnu { get; set; }

        [MaxLength(100)]
        [Display(Name = "Weburl")]
        [Column("WEBURL")]
        public string Weburl { get; set; }

        [MaxLength(10240)]
        [Display(Name = "Config")]
        [Column("CONFIG")]
        public string Config { get; set; }
    }
}
