using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Cabecera de faena: fecha, proveedor, frigorifico, cabezas, kg canal, rendimiento y estado.
    /// GEN: GEN_FAE_FAENAS
    /// </summary>
    [Table("FAE_FAENAS")]
    [Descripcion("Cabecera de faena: fecha, proveedor, frigorifico, cabezas, kg canal, rendimiento y estado.\nGEN: GEN_FAE_FAENAS")]


    [ClavePrimaria("PK_FAE_FAENAS")]


    [ClaveForanea("FK_FAE_FAENAS_FRIGOR", "FRIGOR", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_FAE_FAENAS_PARAME", "PARAME", "FAE_PARAM", "NUMERO")]
    [ClaveForanea("FK_FAE_FAENAS_PROVEE", "PROVEE", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_FAE_FAENAS_USUANU", "USUANU", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_FAE_FAENAS_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_FAENAS_ESTADO", "ESTADO")]
    [Indice("IDX_FAE_FAENAS_FECHA", "FECHA")]
    [Chequeo("CK_FAE_FAENAS_ESTADO", "CHECK (ESTADO IN ('B','P','C','A'))")]
    [Chequeo("CK_FAE_FAENAS_MODCOM", "CHECK (MODCOM IN ('R','P'))")]

    [SabioPkGenerator("GEN_FAE_FAENAS")]
    public class Fae_FaenasModel
    {
        /// <summary>
        /// PRIMARYKEY
        /// </summary>
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [IsPrimaryKey]
        public int Numero { get; set; }

        /// <summary>
        /// Nrofae
        /// </summary>
        [MaxLength(15)]
        [Display(Name = "Nrofae")]
        [Column("NROFAE")]
        public string? Nrofae { get; set; }

        /// <summary>
        /// Fecha
        /// </summary>
        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Provee
        /// </summary>
        [Display(Name = "Provee")]
        [Column("PROVEE")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int? Provee { get; set; }

        /// <summary>
        /// Frigor
        /// </summary>
        [Display(Name = "Frigor")]
        [Column("FRIGOR")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int? Frigor { get; set; }

        /// <summary>
        /// Cabeza
        /// </summary>
        [Required]
        [Display(Name = "Cabeza")]
        [Column("CABEZA")]
        [Defecto("0")]
        public int Cabeza { get; set; }

        /// <summary>
        /// Kgvivo
        /// </summary>
        [Display(Name = "Kgvivo")]
        [Column("KGVIVO")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Kgvivo { get; set; }

        /// <summary>
        /// Kgcanal
        /// </summary>
        [Display(Name = "Kgcanal")]
        [Column("KGCANAL")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Kgcanal { get; set; }

        /// <summary>
        /// Rinde
        /// </summary>
        [Display(Name = "Rinde")]
        [Column("RINDE")]
        [Firebird("NUMERIC(18,6)")]
        [Defecto("0")]
        public decimal? Rinde { get; set; }

        /// <summary>
        /// Modcom
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Modcom")]
        [Column("MODCOM")]
        [Firebird("CHAR(1)")]
        [Defecto("'R'")]
        public string Modcom { get; set; }

        /// <summary>
        /// Parame
        /// </summary>
        [Display(Name = "Parame")]
        [Column("PARAME")]
        [IsForeignKey(Tabla = "FAE_PARAM", Campo = "NUMERO")]
        public int? Parame { get; set; }

        /// <summary>
        /// Estado
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [Firebird("CHAR(1)")]
        [Defecto("'B'")]
        public string Estado { get; set; }

        /// <summary>
        /// Observación
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string? Observ { get; set; }

        /// <summary>
        /// Usucar
        /// </summary>
        [Display(Name = "Usucar")]
        [Column("USUCAR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucar { get; set; }

        /// <summary>
        /// Feccar
        /// </summary>
        [Required]
        [Display(Name = "Feccar")]
        [Column("FECCAR")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Feccar { get; set; }

        /// <summary>
        /// Usuanu
        /// </summary>
        [Display(Name = "Usuanu")]
        [Column("USUANU")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usuanu { get; set; }

        /// <summary>
        /// Fecanu
        /// </summary>
        [Display(Name = "Fecanu")]
        [Column("FECANU")]
        [Firebird("TIMESTAMP")]
        public DateTime? Fecanu { get; set; }

        /// <summary>
        /// Motanu
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Motanu")]
        [Column("MOTANU")]
        public string? Motanu { get; set; }
    }
}
