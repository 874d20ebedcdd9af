/*
 * Maps EMPRESAS rows keyed by the short Numero under PK_EMPRESAS. Every other column is optional.
 * Nombre, Denomi, Cuit, Codpos, Domici and Ingbru are plain strings, while Locali and Regiva are
 * nullable numbers.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Empresas del sistema.
    /// </summary>
    [Table("EMPRESAS")]
    [ClavePrimaria("PK_EMPRESAS")]
    public class EmpresasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Denomi")]
        [Column("DENOMI")]
        public string Denomi { get; set; }

        /// <summary>
        /// Cuit is kept as text with no MaxLength or format attribute, so any string passes
        /// validation in this class.
        /// </summary>
        [Display(Name = "CUIT")]
        [Column("CUIT")]
        public string Cuit { get; set; }

        [Display(Name = "Codpos")]
        [Column("CODPOS")]
        public string Codpos { get; set; }

        /// <summary>
        /// Locali is a nullable int, so a company without one reads as null rather than zero.
        /// </summary>
        [Display(Name = "Localidad")]
        [Column("LOCALI")]
        public int? Locali { get; set; }

        [Display(Name = "Regiva")]
        [Column("REGIVA")]
        public short? Regiva { get; set; }

        [Display(Name = "Domicilio")]
        [Column("DOMICI")]
        public string Domici { get; set; }

        [Display(Name = "Ingbru")]
        [Column("INGBRU")]
        public string Ingbru { get; set; }
    }
}
