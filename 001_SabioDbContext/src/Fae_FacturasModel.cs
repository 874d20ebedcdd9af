#nullable disable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

/* Clase Modelo de FAE_FACTURAS;
 * Generador: Generador de SpeedyFrame(en python): gen_from_firebird.py & genClaves.py
 * Creado: 2026-05-29 16:05:07;
 * Comentarios: Facturas recibidas por faena.
 */

using System;
namespace SabioDbContext
{
    /// <summary>
    /// This table holds invoices received for a slaughter, to be reconciled against the calculated
    /// cost. Deleting the FAE_FAENAS row cascades and removes its invoices, and from them their
    /// FAE_FACT_DET lines. PROVEE references CUENTAS.NUMINT and may be null. TIPFAC is required,
    /// has no default, and must be one of 'H', 'P', 'F' or 'E'. ESTADO defaults to 'P' (pending)
    /// and only accepts 'P', 'C' (loaded) or 'D' (discrepancy). IMPTOT is the invoice total, and no
    /// constraint shown requires it to equal the sum of the line IMPORTE values. NROFAC is not
    /// unique, so the same invoice number can be stored more than once for one supplier. ARCHIV
    /// holds the XML file path, up to 255 characters. FECCAR is non-nullable and takes the server
    /// timestamp only when the insert omits the column.
    /// </summary>
    [Table("FAE_FACTURAS")]
    [Descripcion("Facturas recibidas por faena para conciliar contra el costo calculado.\nGEN: GEN_FAE_FACTURAS")]
    [ClavePrimaria("PK_FAE_FACTURAS")]
    [ClaveForanea("FK_FAE_FACTURAS_FAENA", "FAENA", "FAE_FAENAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_FACTURAS_PROVEE", "PROVEE", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_FAE_FACTURAS_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_FACTURAS_FAENA", "FAENA")]
    [Chequeo("CK_FAE_FACTURAS_ESTADO", "CHECK (ESTADO IN ('P','C','D'))")]
    [Chequeo("CK_FAE_FACTURAS_TIPFAC", "CHECK (TIPFAC IN ('H','P','F','E'))")]
    [SabioPkGenerator("GEN_FAE_FACTURAS")]
    public class Fae_FacturasModel
    {

        #region ==== Propiedades ====

        /// <summary>
        /// Descripción: Numero autogenerado.
        /// DB: NUMERO PK int NOT NULL
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Descripción: Numero de faena.
        /// DB: FAENA int NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Faena")]
        [Column("FAENA")]
        [IsForeignKey(Tabla = "FAE_FAENAS", Campo = "NUMERO")]
        public int Faena { get; set; }

        /// <summary>
        /// Descripción: Numero interno del proveedor.
        /// DB: PROVEE int
        /// </summary>
        [Display(Name = "Provee")]
        [Column("PROVEE")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int? Provee { get; set; }

        /// <summary>
        /// Descripción: Tipo de factura.
        /// DB: TIPFAC char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipfac")]
        [Column("TIPFAC")]
        [Firebird("CHAR(1)")]
        public string Tipfac { get; set; }

        /// <summary>
        /// Descripción: Numero de la factura.
        /// DB: NROFAC varchar(20)
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Nrofac")]
        [Column("NROFAC")]
        public string Nrofac { get; set; }

        /// <summary>
        /// Descripción: Fecha de la factura.
        /// DB: FECHA date
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Descripción: Importe total de la factura.
        /// DB: IMPTOT numeric(18,4)
        /// </summary>
        [Display(Name = "Imptot")]
        [Column("IMPTOT")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Imptot { get; set; }

        /// <summary>
        /// Descripción: P=Pendiente C=Cargada D=Discrepancia.
        /// DB: ESTADO char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [Firebird("CHAR(1)")]
        [Defecto("'P'")]
        public string Estado { get; set; }

        /// <summary>
        /// Descripción: Obsolmedorn.
        /// DB: OBSERV TEXT
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        /// <summary>
        /// Descripción: Path del archivo XML.
        /// DB: ARCHIV varchar(255)
        /// </summary>
        [MaxLength(255)]
        [Display(Name = "Archiv")]
        [Column("ARCHIV")]
        public string Archiv { get; set; }

        /// <summary>
        /// Descripción: Codigo de usuario.
        /// DB: USUCAR smallint
        /// </summary>
        [Display(Name = "Usucar")]
        [Column("USUCAR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Usucar { get; set; }

        /// <summary>
        /// Descripción: Feccar
        /// DB: FECCAR NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Feccar")]
        [Column("FECCAR")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Feccar { get; set; }

        #endregion
    }
}
