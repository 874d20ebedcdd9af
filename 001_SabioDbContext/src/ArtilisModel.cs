/*
 * Maps the ARTILIS view as a keyless entity. EF Core reads its rows but does not track them, so
 * changes made to instances are not saved through this type. Each row gives one price-list type
 * for an article, with text and numeric forms of the markup and discount.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Precios de un artículo por tipo de lista, como los lee la ficha del ABM (SELECT * FROM artilis). Es una vista
    /// (migracion-postgres/ARTILIS.sql) sobre lo que graba el ABM en PRECIOS_X_LISTAPRE.
    /// </summary>
    [Keyless]
    [Table("ARTILIS")]
    public class ArtilisModel
    {
        /// <summary>
        /// With no IsPrimaryKey or ClavePrimaria here, Codart and Numero are Required but do not
        /// make a key.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Tipo is a non-nullable int without Required, so a row always reads a value and an unset
        /// instance holds 0.
        /// </summary>
        [Display(Name = "Tipo de lista")]
        [Column("TIPO")]
        public int Tipo { get; set; }

        /// <summary>
        /// Struti and Strbon are nullable strings of up to 30 characters, kept beside the decimal
        /// Poruti and Bonifi columns.
        /// </summary>
        [MaxLength(30)]
        [Display(Name = "Utilidad")]
        [Column("STRUTI")]
        public string? Struti { get; set; }

        [MaxLength(30)]
        [Display(Name = "Bonificación")]
        [Column("STRBON")]
        public string? Strbon { get; set; }

        [Display(Name = "Bonifi")]
        [Column("BONIFI")]
        [Firebird("PORCENTAJES")]
        public decimal? Bonifi { get; set; }

        [Display(Name = "Cosrep")]
        [Column("COSREP")]
        [Firebird("MONTOS")]
        public decimal? Cosrep { get; set; }

        [Display(Name = "Poruti")]
        [Column("PORUTI")]
        [Firebird("MONTOS")]
        public decimal? Poruti { get; set; }

        [Display(Name = "Prelis")]
        [Column("PRELIS")]
        [Firebird("MONTOS")]
        public decimal? Prelis { get; set; }

        /// <summary>
        /// Vigencia is a string of up to 30 characters, not a DateTime.
        /// </summary>
        [MaxLength(30)]
        [Display(Name = "Vigencia")]
        [Column("VIGENCIA")]
        public string? Vigencia { get; set; }
    }
}
