/*
 * Maps MODELO rows to an int key, a name, a text code and an optional int Marca.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de modelos.
    /// </summary>
    [Table("MODELO")]
    [ClavePrimaria("PK_MODELO")]
    public class ModeloModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Codmod")]
        [Column("CODMOD")]
        public string Codmod { get; set; }

        /// <summary>
        /// Marca is int?, so a row may carry no Marca value. Codmod is a text code kept apart from
        /// the numeric key Numero.
        /// </summary>
        [Display(Name = "Marca")]
        [Column("MARCA")]
        public int? Marca { get; set; }
    }
}
