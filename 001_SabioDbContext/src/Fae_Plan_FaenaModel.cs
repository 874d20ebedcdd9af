/*
 * Maps one row of FAE_PLAN_FAENA onto a property bag keyed from GEN_FAE_PLAN_FAENA. Each row
 * belongs to a FAE_SEMANAS row and is deleted with it. It may later point at a FAE_FAENAS row
 * through the nullable Faena column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext
{
    [Table("FAE_PLAN_FAENA")]
    [Descripcion("Faena planificada de la semana (lunes, martes o miercoles). Enlaza la demanda con la faena real una vez ejecutada.\nGEN: GEN_FAE_PLAN_FAENA")]
    [ClavePrimaria("PK_FAE_PLAN_FAENA")]
    [ClaveUnica("UQ_FAE_PLAN_SEMDIA", "SEMANA,DIAFAE")]
    [ClaveForanea("FK_FAE_PLAN_FAENA", "FAENA", "FAE_FAENAS", "NUMERO")]
    [ClaveForanea("FK_FAE_PLAN_SEMANA", "SEMANA", "FAE_SEMANAS", "NUMERO", AlBorrar = "CASCADE")]
    [Indice("IDX_FAE_PLAN_SEMANA", "SEMANA")]
    [Chequeo("CK_FAE_PLAN_DIAFAE", "CHECK (DIAFAE IN (1,2,3))")]
    [SabioPkGenerator("GEN_FAE_PLAN_FAENA")]
    public class Fae_Plan_FaenaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        [Required]
        [Display(Name = "Semana")]
        [Column("SEMANA")]
        [IsForeignKey(Tabla = "FAE_SEMANAS", Campo = "NUMERO")]
        public int Semana { get; set; }
        /// <summary>
        /// The declared check limits Diafae to 1, 2 or 3, and the unique key covers SEMANA and
        /// DIAFAE, so a week holds at most three rows. The short default of 0 on a new instance
        /// fails the check.
        /// </summary>
        [Required]
        [Display(Name = "Diafae")]
        [Column("DIAFAE")]
        public short Diafae { get; set; }
        [Display(Name = "Fecfae")]
        [Column("FECFAE")]
        public DateTime? Fecfae { get; set; }
        [Display(Name = "Fecjau")]
        [Column("FECJAU")]
        public DateTime? Fecjau { get; set; }
        /// <summary>
        /// Medped, Anicom, Medres and Rempro are non-nullable ints with a declared default of 0, so
        /// an unset value reads as 0 rather than null.
        /// </summary>
        [Required]
        [Display(Name = "Medped")]
        [Column("MEDPED")]
        [Defecto("0")]
        public int Medped { get; set; }
        [Required]
        [Display(Name = "Anicom")]
        [Column("ANICOM")]
        [Defecto("0")]
        public int Anicom { get; set; }
        [Required]
        [Display(Name = "Medres")]
        [Column("MEDRES")]
        [Defecto("0")]
        public int Medres { get; set; }
        [Required]
        [Display(Name = "Rempro")]
        [Column("REMPRO")]
        [Defecto("0")]
        public int Rempro { get; set; }
        /// <summary>
        /// No cascade rule is declared on this FAE_FAENAS key and the column is nullable, so a row
        /// can exist before it is linked.
        /// </summary>
        [Display(Name = "Faena")]
        [Column("FAENA")]
        [IsForeignKey(Tabla = "FAE_FAENAS", Campo = "NUMERO")]
        public int? Faena { get; set; }
        [MaxLength(int.MaxValue)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }
    }
}
