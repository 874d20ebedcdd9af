using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Juego de parametros de costeo versionado por fecha de vigencia. Se congela en la faena para permitir el recalculo historico.
    /// GEN: GEN_FAE_PARAM
    /// </summary>
    [Table("FAE_PARAM")]
    [Descripcion("Juego de parametros de costeo versionado por fecha de vigencia. Se congela en la faena para permitir el recalculo historico.\nGEN: GEN_FAE_PARAM")]


    [ClavePrimaria("PK_FAE_PARAM")]


    [ClaveForanea("FK_FAE_PARAM_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_PARAM_VIGDES", "VIGDES")]
    [Chequeo("CK_FAE_PARAM_BASCUA", "CHECK (BASCUA IN ('K','M'))")]
    [Chequeo("CK_FAE_PARAM_MODCOM", "CHECK (MODCOM IN ('R','P'))")]

    [SabioPkGenerator("GEN_FAE_PARAM")]
    public class Fae_ParamModel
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
        /// Vigdes
        /// </summary>
        [Required]
        [Display(Name = "Vigdes")]
        [Column("VIGDES")]
        public DateTime Vigdes { get; set; }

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
        /// Partip
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Partip")]
        [Column("PARTIP")]
        public string? Partip { get; set; }

        /// <summary>
        /// Parpie
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Parpie")]
        [Column("PARPIE")]
        public string? Parpie { get; set; }

        /// <summary>
        /// Flebas
        /// </summary>
        [Display(Name = "Flebas")]
        [Column("FLEBAS")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Flebas { get; set; }

        /// <summary>
        /// Flekm
        /// </summary>
        [Display(Name = "Flekm")]
        [Column("FLEKM")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Flekm { get; set; }

        /// <summary>
        /// Kms
        /// </summary>
        [Display(Name = "Kms")]
        [Column("KMS")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Kms { get; set; }

        /// <summary>
        /// Parmo
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Parmo")]
        [Column("PARMO")]
        public string? Parmo { get; set; }

        /// <summary>
        /// Tarcua
        /// </summary>
        [Display(Name = "Tarcua")]
        [Column("TARCUA")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Tarcua { get; set; }

        /// <summary>
        /// Bascua
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Bascua")]
        [Column("BASCUA")]
        [Firebird("CHAR(1)")]
        [Defecto("'K'")]
        public string Bascua { get; set; }

        /// <summary>
        /// Tcusd
        /// </summary>
        [Display(Name = "Tcusd")]
        [Column("TCUSD")]
        [Firebird("NUMERIC(18,6)")]
        [Defecto("0")]
        public decimal? Tcusd { get; set; }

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
    }
}
