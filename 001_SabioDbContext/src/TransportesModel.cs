/*
 * Maps TRANSPORTES rows keyed by the int Cuenta, with name, CUIT, address, phone and a few
 * optional settings such as Color, Salida and Priori.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Transportes, cada uno ligado a una fila de CUENTAS.
    /// </summary>
    [Table("TRANSPORTES")]
    [ClavePrimaria("PK_TRANSPORTES")]
    [SabioPkGenerator("GEN_TRA")]
    public class TransportesModel
    {
        /// <summary>
        /// The key is Cuenta rather than a separate number, so a transport and its account share
        /// one value. The class also names GEN_TRA through SabioPkGenerator.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int Cuenta { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Cuit is a free string with no MaxLength and no format check in this class.
        /// </summary>
        [Display(Name = "CUIT")]
        [Column("CUIT")]
        public string Cuit { get; set; }

        [Display(Name = "Domicilio")]
        [Column("DOMICI")]
        public string Domici { get; set; }

        [Display(Name = "Localidad")]
        [Column("LOCALI")]
        public string Locali { get; set; }

        [Display(Name = "Teléfono")]
        [Column("TELEFO")]
        public string Telefo { get; set; }

        [Display(Name = "Color")]
        [Column("COLOR")]
        public string Color { get; set; }

        [Display(Name = "Salida")]
        [Column("SALIDA")]
        public string Salida { get; set; }

        /// <summary>
        /// Priori is an optional short, so null is distinct from 0.
        /// </summary>
        [Display(Name = "Priori")]
        [Column("PRIORI")]
        public short? Priori { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }
    }
}
