/*
 * Maps the chart of accounts, one row per account code of up to 12 characters. Each row has a
 * required description, several flag columns and three foreign keys to the currency, account type
 * and business unit lookups. Cost figures use the MONTOS type named in the Firebird attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PLANCUENTAS")]
    [Descripcion("Es el Plan de Cuentas Contable de la Empresa.")]
    [ClavePrimaria("PK_PLANCUENTAS")]
    [ClaveForanea("FK_PLANCUENTAS_MONEDA", "MONEDA", "MONEDAS", "NUMERO")]
    [ClaveForanea("FK_PLANCUENTAS_TIPCUE", "TIPCUE", "TIPOPLANCUENTA", "NUMERO")]
    [ClaveForanea("FK_PLANCUENTAS_UNINEG", "UNINEG", "UNIDADNEGOCIO", "NUMERO")]
    public class PlancuentasModel
    {
        /// <summary>
        /// The key is a string, not a number, so account codes compare as text, and an empty or
        /// longer-than-12 code fails DataAnnotations validation under Required and MaxLength.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        [Required]
        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        /// <summary>
        /// Each column tagged TIP:BOOLEAN maps to a nullable bool, so it has three states: true,
        /// false, or null when unset.
        /// </summary>
        [Display(Name = "Habili")]
        [Column("HABILI")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Habili { get; set; }

        [Display(Name = "Cuecaj")]
        [Column("CUECAJ")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Cuecaj { get; set; }

        [Display(Name = "Gencta")]
        [Column("GENCTA")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Gencta { get; set; }

        [Display(Name = "Prorra")]
        [Column("PRORRA")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Prorra { get; set; }

        /// <summary>
        /// Unineg, Tipcue and Moneda are non-nullable shorts, so a new instance holds 0 in each
        /// until it is assigned, unlike the nullable flags.
        /// </summary>
        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        [IsForeignKey(Tabla = "UNIDADNEGOCIO", Campo = "NUMERO")]
        public short Unineg { get; set; }

        [Display(Name = "Resumi")]
        [Column("RESUMI")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Resumi { get; set; }

        [Display(Name = "Cuedes")]
        [Column("CUEDES")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Cuedes { get; set; }

        [Display(Name = "Tipcue")]
        [Column("TIPCUE")]
        [IsForeignKey(Tabla = "TIPOPLANCUENTA", Campo = "NUMERO")]
        public short Tipcue { get; set; }

        [Display(Name = "Cosvar")]
        [Column("COSVAR")]
        [Firebird("MONTOS")]
        public decimal? Cosvar { get; set; }

        [Display(Name = "Cosfij")]
        [Column("COSFIJ")]
        [Firebird("MONTOS")]
        public decimal? Cosfij { get; set; }

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Presup { get; set; }

        /// <summary>
        /// Defecto carries "1" for this column, and no other property in the class has such an
        /// attribute.
        /// </summary>
        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        [Defecto("1")]
        [IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")]
        public short Moneda { get; set; }

        [Display(Name = "Percep")]
        [Column("PERCEP")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Percep { get; set; }

    }
}
