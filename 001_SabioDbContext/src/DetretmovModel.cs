/*
 * Maps DETRETMOV rows identified by three IsPrimaryKey columns, Numint, Numret and Codigo, under
 * PK_DETRETMOV. One Numint and Numret pair can therefore hold several Codigo entries. Orden, Tipo
 * and Imprim are nullable shorts, and Formul and Valor are unrestricted strings.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Detalle de las retenciones de un movimiento.
    /// </summary>
    [Table("DETRETMOV")]
    [ClavePrimaria("PK_DETRETMOV")]
    public class DetretmovModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numret")]
        [Column("NUMRET")]
        public int Numret { get; set; }

        /// <summary>
        /// Codigo is the only string in the key. MaxLength caps it at 20 characters, and [Required]
        /// rejects null, empty or whitespace-only text.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public short? Orden { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short? Tipo { get; set; }

        [Display(Name = "Formul")]
        [Column("FORMUL")]
        public string Formul { get; set; }

        [Display(Name = "Valor")]
        [Column("VALOR")]
        public string Valor { get; set; }

        [Display(Name = "Imprim")]
        [Column("IMPRIM")]
        public short? Imprim { get; set; }
    }
}
