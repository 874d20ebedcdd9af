/*
 * Maps the PLANES_PRO table, keyed by an int number, with an optional date, state, responsible
 * code and a note of up to 250 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PLANES_PRO")]
    [ClavePrimaria("PK_PLANES_PRO")]
    public class Planes_ProModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Estado and Respon are nullable shorts with no IsForeignKey marking, so nothing here ties
        /// them to another table.
        /// </summary>
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        public short? Estado { get; set; }

        [Display(Name = "Respon")]
        [Column("RESPON")]
        public short? Respon { get; set; }

        [MaxLength(250)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }

    }
}
