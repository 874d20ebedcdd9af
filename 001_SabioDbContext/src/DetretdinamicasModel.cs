/*
 * Maps each DETRETDINAMICAS row to a class. A row is an ordered formula entry tied to a retention
 * code, a voucher code and a retention type. Each of the three foreign keys is declared twice: as
 * a named constraint on the class, and as an IsForeignKey attribute on the matching property.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("DETRETDINAMICAS")]
[Descripcion("Es la definicion de la formula de calculo de retenciones en ordenes de pago.")]
[ClavePrimaria("PK_DETRETDINAMICAS")]
[ClaveForanea("FK_DETRETDI_REFERENCE_CODIGOS_", "CODIGO", "CODIGOS_RETENCIONES", "CODIGO")]
[ClaveForanea("FK_DETRETDI_REFERENCE_COMPROBA", "COMPRO", "COMPROBANTES", "CODIGO")]
[ClaveForanea("FK_DETRETDI_REFERENCE_TIPOSCOD", "TIPO", "TIPOSCODRET", "NUMERO")]
[SabioPkGenerator("GEN_RET")]
public class DetretdinamicasModel
{
    [IsPrimaryKey] [Required] [Display(Name="Número")] [Column("NUMERO")]
    public int Numero { get; set; }

    [Required] [MaxLength(20)] [Display(Name="Código")] [Column("CODIGO")] [IsForeignKey(Tabla="CODIGOS_RETENCIONES", Campo="CODIGO")]
    public string Codigo { get; set; }

    /// <summary>
    /// Orden is a non-nullable short, so Required always passes for it. The property can never hold
    /// null.
    /// </summary>
    [Required] [Display(Name="Orden")] [Column("ORDEN")]
    public short Orden { get; set; }

    [Required] [Display(Name="Tipo")] [Column("TIPO")] [IsForeignKey(Tabla="TIPOSCODRET", Campo="NUMERO")]
    public short Tipo { get; set; }

    [MaxLength(10240)] [Display(Name="Fórmula")] [Column("FORMUL")]
    public string Formul { get; set; }

    /// <summary>
    /// Compro is capped at 3 characters, which matches its CHAR(3) Firebird type. By default,
    /// Required rejects null, empty and whitespace-only strings.
    /// </summary>
    [Required] [MaxLength(3)] [Display(Name="Comprobante")] [Column("COMPRO")] [Firebird("CHAR(3)")] [IsForeignKey(Tabla="COMPROBANTES", Campo="CODIGO")]
    public string Compro { get; set; }

    /// <summary>
    /// Imprim is nullable, and its Defecto attribute carries the string "0".
    /// </summary>
    [Display(Name="Imprim")] [Column("IMPRIM")] [Defecto("0")]
    public short? Imprim { get; set; }
}
