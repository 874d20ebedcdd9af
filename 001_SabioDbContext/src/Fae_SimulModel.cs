/*
 * Maps one row of FAE_SIMUL, keyed from GEN_FAE_SIMUL. It holds a named saved case with inputs
 * such as Cabeza, Pespro and the three Mer columns, the Parjson and Resjson texts, and the user
 * who loaded it. Its only declared foreign key is USUCAR, so rows are not tied to any week or
 * FAE_FAENAS row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext
{
    [Table("FAE_SIMUL")]
    [Descripcion("Simulaciones de costo de faena guardadas, con mermas estimadas y resultado en JSON.\nGEN: GEN_FAE_SIMUL")]
    [ClavePrimaria("PK_FAE_SIMUL")]
    [ClaveForanea("FK_FAE_SIMUL_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_SIMUL_FECHA", "FECHA")]
    [Chequeo("CK_FAE_SIMUL_MODCOM", "CHECK (MODCOM IN ('R','P'))")]
    [SabioPkGenerator("GEN_FAE_SIMUL")]
    public class Fae_SimulModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// Required, and capped at 60 characters by MaxLength.
        /// </summary>
        [Required]
        [MaxLength(60)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        [Defecto("CURRENT_DATE")]
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Nullable despite the declared default of 0, so a read may return either null or 0.
        /// </summary>
        [Display(Name = "Cabeza")]
        [Column("CABEZA")]
        [Defecto("0")]
        public int? Cabeza { get; set; }
        /// <summary>
        /// NUMERIC(18,4) keeps four decimal places, for example 512.3750.
        /// </summary>
        [Display(Name = "Pespro")]
        [Column("PESPRO")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Pespro { get; set; }
        /// <summary>
        /// The declared check accepts only 'R' or 'P', and the default is 'R'.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Modcom")]
        [Column("MODCOM")]
        [Firebird("CHAR(1)")]
        [Defecto("'R'")]
        public string Modcom { get; set; }
        /// <summary>
        /// Unbounded text; like Resjson below, it carries no declared JSON check.
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Parjson")]
        [Column("PARJSON")]
        public string Parjson { get; set; }
        /// <summary>
        /// Merc1, Mercua and Merpro use NUMERIC(18,6), which keeps six decimal places, for example
        /// 0.025000; a C# decimal holds such values without loss.
        /// </summary>
        [Display(Name = "Merc1")]
        [Column("MERC1")]
        [Firebird("NUMERIC(18,6)")]
        [Defecto("0")]
        public decimal? Merc1 { get; set; }
        [Display(Name = "Mercua")]
        [Column("MERCUA")]
        [Firebird("NUMERIC(18,6)")]
        [Defecto("0")]
        public decimal? Mercua { get; set; }
        [Display(Name = "Merpro")]
        [Column("MERPRO")]
        [Firebird("NUMERIC(18,6)")]
        [Defecto("0")]
        public decimal? Merpro { get; set; }
        [MaxLength(int.MaxValue)]
        [Display(Name = "Resjson")]
        [Column("RESJSON")]
        public string Resjson { get; set; }
        [Display(Name = "Usucar")]
        [Column("USUCAR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucar { get; set; }
        [Required]
        [Display(Name = "Feccar")]
        [Column("FECCAR")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Feccar { get; set; }
    }
}
