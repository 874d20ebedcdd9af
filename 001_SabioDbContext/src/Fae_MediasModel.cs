using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Romaneo: una fila por media res. Fusiona el romaneo interno con el oficial y define el destino (cuarteo o media entera).
    /// GEN: GEN_FAE_MEDIAS
    /// </summary>
    [Table("FAE_MEDIAS")]
    [Descripcion("Romaneo: una fila por media res. Fusiona el romaneo interno con el oficial y define el destino (cuarteo o media entera).\nGEN: GEN_FAE_MEDIAS")]


    [ClavePrimaria("PK_FAE_MEDIAS")]


    [ClaveForanea("FK_FAE_MEDIAS_FAENA", "FAENA", "FAE_FAENAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_MEDIAS_TROPA", "TROPA", "FAE_TROPAS", "NUMERO")]
    [Indice("IDX_FAE_MEDIAS_CORREL", "FAENA,CORREL")]
    [Indice("IDX_FAE_MEDIAS_FAENA", "FAENA")]
    [Chequeo("CK_FAE_MEDIAS_DESTIN", "CHECK (DESTIN IN ('C','M'))")]
    [Chequeo("CK_FAE_MEDIAS_TIPIFI", "CHECK (TIPIFI IS NULL OR TIPIFI IN ('NT','VQ'))")]

    [SabioPkGenerator("GEN_FAE_MEDIAS")]
    public class Fae_MediasModel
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
        /// Faena
        /// </summary>
        [Required]
        [Display(Name = "Faena")]
        [Column("FAENA")]
        [IsForeignKey(Tabla = "FAE_FAENAS", Campo = "NUMERO")]
        public int Faena { get; set; }

        /// <summary>
        /// Tropa
        /// </summary>
        [Display(Name = "Tropa")]
        [Column("TROPA")]
        [IsForeignKey(Tabla = "FAE_TROPAS", Campo = "NUMERO")]
        public int? Tropa { get; set; }

        /// <summary>
        /// Correl
        /// </summary>
        [Required]
        [Display(Name = "Correl")]
        [Column("CORREL")]
        public int Correl { get; set; }

        /// <summary>
        /// Garron
        /// </summary>
        [Display(Name = "Garron")]
        [Column("GARRON")]
        public int? Garron { get; set; }

        /// <summary>
        /// Kilos
        /// </summary>
        [Required]
        [Display(Name = "Kilos")]
        [Column("KILOS")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal Kilos { get; set; }

        /// <summary>
        /// Tipifi
        /// </summary>
        [MaxLength(2)]
        [Display(Name = "Tipifi")]
        [Column("TIPIFI")]
        [Firebird("CHAR(2)")]
        public string? Tipifi { get; set; }

        /// <summary>
        /// Clase
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Clase")]
        [Column("CLASE")]
        [Firebird("CHAR(1)")]
        public string? Clase { get; set; }

        /// <summary>
        /// Gordur
        /// </summary>
        [Display(Name = "Gordur")]
        [Column("GORDUR")]
        public short? Gordur { get; set; }

        /// <summary>
        /// Dc
        /// </summary>
        [MaxLength(10)]
        [Display(Name = "Dc")]
        [Column("DC")]
        public string? Dc { get; set; }

        /// <summary>
        /// Kgdeco
        /// </summary>
        [Display(Name = "Kgdeco")]
        [Column("KGDECO")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Kgdeco { get; set; }

        /// <summary>
        /// Destin
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Destin")]
        [Column("DESTIN")]
        [Firebird("CHAR(1)")]
        [Defecto("'M'")]
        public string Destin { get; set; }

        /// <summary>
        /// Prekg
        /// </summary>
        [Display(Name = "Prekg")]
        [Column("PREKG")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Prekg { get; set; }

        /// <summary>
        /// Subtot
        /// </summary>
        [Display(Name = "Subtot")]
        [Column("SUBTOT")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Subtot { get; set; }

        /// <summary>
        /// Flete
        /// </summary>
        [Display(Name = "Flete")]
        [Column("FLETE")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Flete { get; set; }

        /// <summary>
        /// Coscua
        /// </summary>
        [Display(Name = "Coscua")]
        [Column("COSCUA")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Coscua { get; set; }

        /// <summary>
        /// Total
        /// </summary>
        [Display(Name = "Total")]
        [Column("TOTAL")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0                       -- SUBTOT + FLETE + COSCUA")]
        public decimal? Total { get; set; }
    }
}
