/*
 * Maps CHEQUEPROPIETARIOS with five columns marked IsPrimaryKey and two plain strings. The class
 * has no ClavePrimaria attribute, unlike most models here.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tabla del circuito de valores y cheques que borra la cascada de ComprobantesBorradoCascadaService (columnas de sus consultas).
    /// </summary>
    [Table("CHEQUEPROPIETARIOS")]
    public class ChequepropietariosModel
    {
        /// <summary>
        /// Nrochq, Codban, Numcue, Nrocom and Provee1 are all marked IsPrimaryKey and Required, so
        /// a row is identified only by all five together.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nrochq")]
        [Column("NROCHQ")]
        public int Nrochq { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Codban")]
        [Column("CODBAN")]
        public short Codban { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numcue")]
        [Column("NUMCUE")]
        public string Numcue { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Provee1")]
        [Column("PROVEE1")]
        public int Provee1 { get; set; }

        /// <summary>
        /// Numchq is a string, while Nrochq is an int.
        /// </summary>
        [Display(Name = "Numchq")]
        [Column("NUMCHQ")]
        public string Numchq { get; set; }

        /// <summary>
        /// Propietario is an unbounded string.
        /// </summary>
        [Display(Name = "Propietario")]
        [Column("PROPIETARIO")]
        public string Propietario { get; set; }
    }
}
