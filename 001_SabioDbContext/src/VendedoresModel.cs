/*
 * Maps the VENDEDORES master table, keyed by the short Numero, so rows can be tracked and saved
 * through EF Core. Most columns are nullable strings. Permiso is the only required column besides
 * the key, so a new row must set it; because it is a short, it defaults to 0 when left unset.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de vendedores.
    /// </summary>
    [Table("VENDEDORES")]
    [ClavePrimaria("PK_VENDEDORES")]
    public class VendedoresModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Mail")]
        [Column("MAIL")]
        public string Mail { get; set; }

        [Display(Name = "Passwd")]
        [Column("PASSWD")]
        public string Passwd { get; set; }

        [Display(Name = "Catego")]
        [Column("CATEGO")]
        public string Catego { get; set; }

        [Display(Name = "Zona")]
        [Column("ZONA")]
        public string Zona { get; set; }

        [Display(Name = "Tarea")]
        [Column("TAREA")]
        public string Tarea { get; set; }

        [Display(Name = "Produc")]
        [Column("PRODUC")]
        public string Produc { get; set; }

        [Display(Name = "Estatus")]
        [Column("ESTATUS")]
        public string Estatus { get; set; }

        [Display(Name = "Baja")]
        [Column("BAJA")]
        public string Baja { get; set; }

        /// <summary>
        /// Usuari is a nullable short, so a row may have no Usuari value.
        /// </summary>
        [Display(Name = "Usuario")]
        [Column("USUARI")]
        public short? Usuari { get; set; }

        [Required]
        [Display(Name = "Permiso")]
        [Column("PERMISO")]
        public short Permiso { get; set; }

        /// <summary>
        /// Factor carries the Firebird TASAS attribute rather than the MONTOS one found on the
        /// decimal columns of other models.
        /// </summary>
        [Display(Name = "Factor")]
        [Column("FACTOR")]
        [Firebird("TASAS")]
        public decimal? Factor { get; set; }

        [Display(Name = "Fecing")]
        [Column("FECING")]
        public DateTime? Fecing { get; set; }

        /// <summary>
        /// Despite its name, Activo holds a nullable date, not a flag. The disabled state is the
        /// separate nullable Deshab.
        /// </summary>
        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        public DateTime? Activo { get; set; }

        /// <summary>
        /// Deshab is a bool?, so null is a third value distinct from false, and each check has to
        /// decide how to treat it.
        /// </summary>
        [Display(Name = "Deshabilitado")]
        [Column("DESHAB")]
        public bool? Deshab { get; set; }

        [Display(Name = "Formu1")]
        [Column("FORMU1")]
        public string Formu1 { get; set; }

        [Display(Name = "Formu2")]
        [Column("FORMU2")]
        public string Formu2 { get; set; }
    }
}
