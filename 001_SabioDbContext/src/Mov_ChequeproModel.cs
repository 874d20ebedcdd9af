/*
 * Maps MOV_CHEQUEPRO rows to a class keyed by Numint, in which every numeric column is a
 * non-nullable int.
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
    [Table("MOV_CHEQUEPRO")]
    public class Mov_ChequeproModel
    {
        /// <summary>
        /// Nroint, Asient, Asiaplica and Contrachque are plain int rather than int?, so a NULL in
        /// any of them cannot be materialized, and an insert writes 0 for any of them left unset.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Nroint")]
        [Column("NROINT")]
        public int Nroint { get; set; }

        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [Display(Name = "Asiaplica")]
        [Column("ASIAPLICA")]
        public int Asiaplica { get; set; }

        [Display(Name = "Contrachque")]
        [Column("CONTRACHQUE")]
        public int Contrachque { get; set; }

        /// <summary>
        /// Particheq is the only text column and the only property that may be null.
        /// </summary>
        [Display(Name = "Particheq")]
        [Column("PARTICHEQ")]
        public string Particheq { get; set; }
    }
}
