/*
 * Maps MONEDAS rows to a short key, several text codes and a nullable Esdivisa flag.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de monedas.
    /// </summary>
    [Table("MONEDAS")]
    [ClavePrimaria("PK_MONEDAS")]
    public class MonedasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Codigo, Codiva, Moneda and Simbol are separate free-text columns with no length limits
        /// in this class, and nothing here checks one against another.
        /// </summary>
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [Display(Name = "Codiva")]
        [Column("CODIVA")]
        public string Codiva { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public string Moneda { get; set; }

        [Display(Name = "Simbol")]
        [Column("SIMBOL")]
        public string Simbol { get; set; }

        /// <summary>
        /// Esdivisa is bool?, so it has three states: true, false, and null when the column holds
        /// no value. Code that tests it must decide how to treat null.
        /// </summary>
        [Display(Name = "Esdivisa")]
        [Column("ESDIVISA")]
        public bool? Esdivisa { get; set; }
    }
}
