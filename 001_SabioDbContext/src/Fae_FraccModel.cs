using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Opciones de fraccionado por cuarto: articulo, tipo de proceso, bolsa asociada y mano de obra.
    /// GEN: GEN_FAE_FRACC
    /// </summary>
    [Table("FAE_FRACC")]
    [Descripcion("Opciones de frralsarendo por cuarto: articulo, tipo de proceso, bolsa asociada y mano de obra.\nGEN: GEN_FAE_FRACC")]


    [ClavePrimaria("PK_FAE_FRACC")]


    [ClaveForanea("FK_FAE_FRACC_ARTICU", "ARTICU", "ARTICULOS", "CODIGO")]
    [ClaveForanea("FK_FAE_FRACC_BOLSA", "BOLSA", "FAE_BOLSAS", "NUMERO")]
    [Chequeo("CK_FAE_FRACC_ACTIVO", "CHECK (ACTIVO IN ('S','N'))")]
    [Chequeo("CK_FAE_FRACC_TIPPRO", "CHECK (TIPPRO IN ('N1','N2','N3'))")]

    [SabioPkGenerator("GEN_FAE_FRACC")]
    public class Fae_FraccModel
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
        /// Cuarto
        /// </summary>
        [Required]
        [MaxLength(15)]
        [Display(Name = "Cuarto")]
        [Column("CUARTO")]
        public string Cuarto { get; set; }

        /// <summary>
        /// Articu
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Articu")]
        [Column("ARTICU")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string? Articu { get; set; }

        /// <summary>
        /// Denomi
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Denomi")]
        [Column("DENOMI")]
        public string? Denomi { get; set; }

        /// <summary>
        /// Tippro
        /// </summary>
        [MaxLength(2)]
        [Display(Name = "Tippro")]
        [Column("TIPPRO")]
        [Firebird("CHAR(2)")]
        [Defecto("'N1'")]
        public string? Tippro { get; set; }

        /// <summary>
        /// Bolsa
        /// </summary>
        [Display(Name = "Bolsa")]
        [Column("BOLSA")]
        [IsForeignKey(Tabla = "FAE_BOLSAS", Campo = "NUMERO")]
        public int? Bolsa { get; set; }

        /// <summary>
        /// Mokg
        /// </summary>
        [Display(Name = "Mokg")]
        [Column("MOKG")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Mokg { get; set; }

        /// <summary>
        /// Activo
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        [Firebird("CHAR(1)")]
        [Defecto("'S'")]
        public string Activo { get; set; }
    }
}
