/*
 * Maps the ARTAPL table. Each row is keyed by an article code plus a sequence number and carries
 * nullable integer references for type, vehicle, extra data and catalog.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Aplicaciones de un artículo (SELECT * FROM artapl WHERE artapl.codigo = ...): tipo paramétrico y sus datos (vehículo, extra, catálogo).
    /// </summary>
    [Table("ARTAPL")]
    [ClavePrimaria("PK_ARTAPL")]
    public class ArtaplModel
    {
        /// <summary>
        /// Codigo and Numero are both marked IsPrimaryKey, forming a composite key, so one article
        /// can have many rows numbered apart.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public int? Tipo { get; set; }

        /// <summary>
        /// Arttip is nullable and capped at 20 characters, the same limit as Codigo.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Artículo del tipo")]
        [Column("ARTTIP")]
        public string? Arttip { get; set; }

        /// <summary>
        /// Datvehi is an int?, the same type as ArtvehiModel.Numero.
        /// </summary>
        [Display(Name = "Vehículo")]
        [Column("DATVEHI")]
        public int? Datvehi { get; set; }

        [Display(Name = "Dato extra")]
        [Column("DATEXTRA")]
        public int? Datextra { get; set; }

        [Display(Name = "Catálogo")]
        [Column("CATALOGO")]
        public int? Catalogo { get; set; }
    }
}
