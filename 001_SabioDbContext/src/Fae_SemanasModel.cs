/*
 * Maps one row of FAE_SEMANAS, keyed from GEN_FAE_SEMANAS, with its date range, an 'A' or 'C'
 * state, and the users who loaded and closed it. FAE_PED_STOCK, FAE_PLAN_FAENA and FAE_STOCK_SEM
 * each declare a cascading foreign key to NUMERO, so deleting a row here also deletes their rows
 * for that week.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext
{
    [Table("FAE_SEMANAS")]
    [Descripcion("Semana operativa del ciclo de pedidos. Reemplaza la copia semanal de la planilla y habilita el historial.\nGEN: GEN_FAE_SEMANAS")]
    [ClavePrimaria("PK_FAE_SEMANAS")]
    [ClaveUnica("UQ_FAE_SEMANAS_ANIOSEM", "ANIO,SEMANA")]
    [ClaveForanea("FK_FAE_SEMANAS_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_FAE_SEMANAS_USUCIE", "USUCIE", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_SEMANAS_FECDES", "FECDES")]
    [Chequeo("CK_FAE_SEMANAS_ESTADO", "CHECK (ESTADO IN ('A','C'))")]
    [SabioPkGenerator("GEN_FAE_SEMANAS")]
    public class Fae_SemanasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// Anio and Semana together form the declared unique key, so loading the same pair twice
        /// breaks it.
        /// </summary>
        [Required]
        [Display(Name = "Anio")]
        [Column("ANIO")]
        public short Anio { get; set; }
        [Required]
        [Display(Name = "Semana")]
        [Column("SEMANA")]
        public short Semana { get; set; }
        [Required]
        [Display(Name = "F.Desde")]
        [Column("FECDES")]
        public DateTime Fecdes { get; set; }
        [Required]
        [Display(Name = "F.Hasta")]
        [Column("FECHAS")]
        public DateTime Fechas { get; set; }
        /// <summary>
        /// The declared check accepts only 'A' or 'C', and new rows default to 'A'; any other
        /// letter, lowercase included, is rejected.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [Firebird("CHAR(1)")]
        [Defecto("'A'")]
        public string Estado { get; set; }
        /// <summary>
        /// Feccie and Usucie are nullable, and no declared check ties them to Estado.
        /// </summary>
        [Display(Name = "Feccie")]
        [Column("FECCIE")]
        [Firebird("TIMESTAMP")]
        public DateTime? Feccie { get; set; }
        [Display(Name = "Usucie")]
        [Column("USUCIE")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucie { get; set; }
        [MaxLength(int.MaxValue)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }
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
