/*
 * Maps each DETRETENCIONES row, a retention line on an accounting voucher, to a class. The row is
 * linked to an entry in MOVCONTABLES through ASIENT and to a voucher type in COMPROBANTES through
 * COMPRO. Reglon records the line number inside that entry. The CER-prefixed columns hold a
 * certificate's code, status, date and the responding body's reply.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("DETRETENCIONES")]
[Descripcion("Son la retenciones generadas en un comprobante contable.")]
[ClavePrimaria("PK_DETRETENCIONES")]
[ClaveForanea("FK_DETRETEN_REFERENCE_COMPRO", "COMPRO", "COMPROBANTES", "CODIGO")]
[ClaveForanea("FK_DETRETEN_REFERENCE_MOVCONTA", "ASIENT", "MOVCONTABLES", "ASIENT")]
[SabioPkGenerator("GEN_DRE")]
public class DetretencionesModel
{
    [IsPrimaryKey] [Required] [Display(Name="Nro.Interno")] [Column("NUMINT")]
    public int Numint { get; set; }

    [Required] [Display(Name="Asiento")] [Column("ASIENT")] [IsForeignKey(Tabla="MOVCONTABLES", Campo="ASIENT")]
    public int Asient { get; set; }

    [Required] [Display(Name="Renglón")] [Column("REGLON")]
    public short Reglon { get; set; }

    [Required] [MaxLength(3)] [Display(Name="Comprobante")] [Column("COMPRO")] [Firebird("CHAR(3)")] [IsForeignKey(Tabla="COMPROBANTES", Campo="CODIGO")]
    public string Compro { get; set; }

    [MaxLength(40)] [Display(Name="Descripción")] [Column("DESCRI")]
    public string Descri { get; set; }

    /// <summary>
    /// Total is nullable, and its Firebird attribute names a type called MONTOS instead of giving a
    /// precision here.
    /// </summary>
    [Display(Name="Total")] [Column("TOTAL")] [Firebird("MONTOS")]
    public decimal? Total { get; set; }

    [MaxLength(10240)] [Display(Name="Observación")] [Column("OBSERV")]
    public string Observ { get; set; }

    /// <summary>
    /// Numero is free text of up to 40 characters. It is not a key; the integer key is Numint.
    /// </summary>
    [MaxLength(40)] [Display(Name="Número")] [Column("NUMERO")]
    public string Numero { get; set; }

    [Display(Name="Fecha")] [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [MaxLength(40)] [Display(Name="Certificado oficial")] [Column("CERTIF")]
    public string Certif { get; set; }

    [MaxLength(40)] [Display(Name="Código del certificado")] [Column("CERCOD")]
    public string Cercod { get; set; }

    [MaxLength(10)] [Display(Name="Estado del certificado")] [Column("CEREST")]
    public string Cerest { get; set; }

    /// <summary>
    /// Cerfec gets an explicit TIMESTAMP Firebird type, while Fecha carries no Firebird override.
    /// </summary>
    [Display(Name="Fecha del certificado")] [Column("CERFEC")] [Firebird("TIMESTAMP")]
    public DateTime? Cerfec { get; set; }

    [MaxLength(300)] [Display(Name="Respuesta del organismo")] [Column("CERDET")]
    public string Cerdet { get; set; }
}
