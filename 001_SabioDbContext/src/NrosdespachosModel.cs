/*
 * Maps NROSDESPACHOS rows with a three-part key of Numint, Codart and Nrodes, so one article in
 * one movement can hold several Nrodes values.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Numeros de despacho de los articulos de un movimiento.
    /// </summary>
    [Table("NROSDESPACHOS")]
    [ClavePrimaria("PK_NROSDESPACHOS")]
    public class NrosdespachosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Required rejects null, empty or whitespace-only codes, and MaxLength caps Codart at 20
        /// characters.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        /// <summary>
        /// Up to 100 characters, and, as part of the key, it may not be blank.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(100)]
        [Display(Name = "Nrodes")]
        [Column("NRODES")]
        public string Nrodes { get; set; }

        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short? Deposi { get; set; }

        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        public int? Cantid { get; set; }
    }
}
