/*
 * Maps the lower-case codas table: an integer id, a required planilla reference and five code
 * segment strings.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Códigos de cuenta por segmentos (cp1..cp5) y su planilla.
    /// </summary>
    [Table("codas")]
    public class CodasModel
    {
        /// <summary>
        /// The table and column names are lower case, unlike most models here, and Id is the single
        /// key.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        /// <summary>
        /// Idpla is a non-nullable int, so every row must hold one.
        /// </summary>
        [Display(Name = "Idpla")]
        [Column("idpla")]
        public int Idpla { get; set; }

        /// <summary>
        /// Cp1 to Cp5 are five separate unbounded strings; nothing here limits or joins them.
        /// </summary>
        [Display(Name = "Cp1")]
        [Column("cp1")]
        public string Cp1 { get; set; }

        [Display(Name = "Cp2")]
        [Column("cp2")]
        public string Cp2 { get; set; }

        [Display(Name = "Cp3")]
        [Column("cp3")]
        public string Cp3 { get; set; }

        [Display(Name = "Cp4")]
        [Column("cp4")]
        public string Cp4 { get; set; }

        [Display(Name = "Cp5")]
        [Column("cp5")]
        public string Cp5 { get; set; }
    }
}
