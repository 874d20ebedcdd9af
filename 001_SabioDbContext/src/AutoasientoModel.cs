/*
 * Maps AUTOASIENTO, the template lines for the accounting entry that a voucher type generates. For
 * each business unit, voucher code and imputation kind, a row names the ledger account, the debit
 * or credit side and the cost center. Deleting a voucher in COMPROBANTES cascades to its template
 * rows. Renaming an account in PLANCUENTAS cascades into Cuenta. The other three references
 * declare no cascade rule.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("AUTOASIENTO")]
    [Descripcion("Es la definicion de la plantilla de asiento contable que debe generar cada moviemiento contable. Por ejemplo una factura.")]
    [ClavePrimaria("PK_AUTOASIENTO")]
    [ClaveForanea("FK_AUTOASIENTO_CENCOS", "CENCOS", "CENTROS_COSTO", "NUMERO")]
    [ClaveForanea("FK_AUTOASIENTO_CODIMP", "CODIMP", "IMPUTACIONES", "NUMERO")]
    [ClaveForanea("FK_AUTOASIENTO_COMPRO", "COMPRO", "COMPROBANTES", "CODIGO",AlBorrar = "CASCADE")]
    [ClaveForanea("FK_AUTOASIENTO_CUENTA", "CUENTA", "PLANCUENTAS", "CUENTA",AlActualizar = "CASCADE")]
    [ClaveForanea("FK_AUTOASIENTO_UNINEG", "UNINEG", "UNIDADNEGOCIO", "NUMERO")]
    public class AutoasientoModel
    {
        /// <summary>
        /// Unineg, Compro and Codimp form the key, so a voucher type gets one template line per
        /// imputation kind within each business unit.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "U.Negocio")]
        [Column("UNINEG")] 
        [IsForeignKey(Tabla = "UNIDADNEGOCIO", Campo = "NUMERO")]
        public short Unineg { get; set; }

        /// <summary>
        /// The Firebird attribute gives this column the fixed-width type CHAR(3), so a code shorter
        /// than three characters is stored padded with blanks.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        [Firebird("CHAR(3)")] 
        [IsForeignKey(Tabla = "COMPROBANTES", Campo = "CODIGO")]
        public string Compro { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Codimp")]
        [Column("CODIMP")]
        [Descripcion("DES:Es el tipo de la imputacion contables, ejemplo deudores,caja,bancos, etc.")]
        [IsForeignKey(Tabla = "IMPUTACIONES", Campo = "NUMERO")]
        public short Codimp { get; set; }
        
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Firebird("CHAR(1)")] 
        [Descripcion("DES:Es Debe (D) o Haber (H)")]
        public string Tipo { get; set; }
        
        [Required]
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        [Descripcion("DES:Es la cuenta contable, si es titulo es porque viene seleccionada por el usuario, sino la plantilla fija la imputable que se ingrese.")]
        [IsForeignKey(Tabla = "PLANCUENTAS", Campo = "CUENTA")]
        public string Cuenta { get; set; }
        
        /// <summary>
        /// Orden is nullable and outside the key; the model itself imposes no sequence on a
        /// voucher's template lines.
        /// </summary>
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public short? Orden { get; set; }
        
        /// <summary>
        /// Cencos is required but is not part of the key, so each template line carries exactly one
        /// cost center.
        /// </summary>
        [Required]
        [Display(Name = "Cencos")]
        [Column("CENCOS")]
        [IsForeignKey(Tabla = "CENTROS_COSTO", Campo = "NUMERO")]
        public short Cencos { get; set; }
        
        /// <summary>
        /// Defecto declares 0 as the column default, while the property stays nullable, so a row
        /// can still be read back with no value here.
        /// </summary>
        [Display(Name = "Defect")]
        [Column("DEFECT")]
        [Defecto("0")]
        public short? Defect { get; set; }

        [Display(Name = "Debe")]
        [Column("DEBE")]
        public string Debe { get; set; }

        [Display(Name = "Haber")]
        [Column("HABER")]
        public string Haber { get; set; }

        [Display(Name = "Vinculad")]
        [Column("VINCULAD")]
        public string Vinculad { get; set; }

        [Display(Name = "Indice_Vin")]
        [Column("INDICE_VIN")]
        public short? Indice_Vin { get; set; }

        [Display(Name = "Nrovinc")]
        [Column("NROVINC")]
        public short? Nrovinc { get; set; }

        [Display(Name = "Nrorelig")]
        [Column("NRORELIG")]
        public short? Nrorelig { get; set; }

        [Display(Name = "Dparc")]
        [Column("DPARC")]
        public string Dparc { get; set; }

        [Display(Name = "Reemplaz")]
        [Column("REEMPLAZ")]
        public string Reemplaz { get; set; }

        [Display(Name = "Disparad")]
        [Column("DISPARAD")]
        public string Disparad { get; set; }

        [Display(Name = "Unidadreemp")]
        [Column("UNIDADREEMP")]
        public short? Unidadreemp { get; set; }

        [Display(Name = "Cenilla")]
        [Column("CENILLA")]
        public string Cenilla { get; set; }

        [Display(Name = "Referencia")]
        [Column("REFERENCIA")]
        public string Referencia { get; set; }
    }
}
