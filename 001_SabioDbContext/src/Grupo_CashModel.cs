/*
 * Maps GRUPO_CASH, a plain table with an Int16 number under PK_GRUPO_CASH and an optional name of
 * up to 40 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("GRUPO_CASH")]
    [ClavePrimaria("PK_GRUPO_CASH")]
    public class Grupo_CashModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public String Nombre { get; set; }
    }
}
