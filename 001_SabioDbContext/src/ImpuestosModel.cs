/*
 * Maps IMPUESTOS rows onto ImpuestosModel, the definition of one tax used to generate perceptions.
 * Numero is the only key. Where the tax applies is set by the required Provin and Locali together
 * with the Ptodos flag. Which operations it covers is narrowed by the comma-delimited lists in
 * Tippro, Compro and Nosuje. The rate comes either from the fixed Alicuo or from the client-based
 * option flagged by Alicli, with Minimo and Valsuj as further settings.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("IMPUESTOS")]
[Descripcion("Definicion de todos los impuestos activos del sistema para generar percepciones.")]
[ClavePrimaria("PK_IMPUESTOS")]
public class ImpuestosModel
{
	[IsPrimaryKey][Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	public int Numero { get; set; }
	[MaxLength(40)]
	[Display(Name = "Nombre")]
	[Column("NOMBRE")]
	public string? Nombre { get; set; }
	[MaxLength(250)]
	[Display(Name = "Descripcion")]
	[Column("DESCRI")]
	[Descripcion("LBL:Descripcion")]
	public string? Descri { get; set; }
	[Display(Name = "Tipo")]
	[Column("TIPO")]
	[Descripcion("LBL:Tipo\n1 nac (RETIVA), 2 prov (RETDGR), 3 mun (RETGAN)")]
	public short? Tipo { get; set; }
	[Display(Name = "Activo")]
	[Column("ACTIVO")]
	[Descripcion("TIP:BOOLEAN")]
	public bool? Activo { get; set; }
	[Display(Name = "Genera")]
	[Column("GENERA")]
	[Descripcion("Es generado")]
	public short? Genera { get; set; }
	/// <summary>
	/// Provin and Locali are non-nullable value types marked Required, so every row carries a
	/// number in both, and that number is zero if left unset.
	/// </summary>
	[Required]
	[Display(Name = "Provincia")]
	[Column("PROVIN")]
	public short Provin { get; set; }
	[Required]
	[Display(Name = "Localidad")]
	[Column("LOCALI")]
	public int Locali { get; set; }
	[Display(Name = "Ptodos")]
	[Column("PTODOS")]
	[Descripcion("TIP:BOOLEAN\nEs para todos los clientes del pais")]
	public bool? Ptodos { get; set; }
	/// <summary>
	/// Tippro, Compro and Nosuje each hold a comma-delimited list within 250 characters. For
	/// Tippro, an empty value means all product types.
	/// </summary>
	[MaxLength(250)]
	[Display(Name = "Tippro")]
	[Column("TIPPRO")]
	[Descripcion("Tipos de productos sep por comas, sino hay nada TODOS")]
	public string? Tippro { get; set; }
	[Display(Name = "Tipcom")]
	[Column("TIPCOM")]
	[Descripcion("Tipo de compro 1 ventas 2 compras, foranea a TIPOCOM")]
	public short? Tipcom { get; set; }
	[MaxLength(250)]
	[Display(Name = "Comprobante")]
	[Column("COMPRO")]
	[Descripcion("delim por comas cod. comprobonates")]
	public string? Compro { get; set; }
	[MaxLength(250)]
	[Display(Name = "RegIva NO Aplican")]
	[Column("NOSUJE")]
	[Descripcion("LBL:RegIva NO Aplican\ndelim por comas regiva que NO aplican")]
	public string? Nosuje { get; set; }
	[Display(Name = "Valsuj")]
	[Column("VALSUJ")]
	[Descripcion("1 neto, 2 totiva, 3 comision")]
	public int? Valsuj { get; set; }
	[Display(Name = "Ali.segun Cliente")]
	[Column("ALICLI")]
	[Descripcion("TIP:BOOLEAN\nLBL:Ali.segun Cliente\nUsa tabla REGIBR del cliente")]
	public bool? Alicli { get; set; }
	/// <summary>
	/// Alicuo, Minimo and Porcmu use the MONTOS domain while Iva uses PORCENTAJES, so these decimal
	/// fields do not share one column type.
	/// </summary>
	[Display(Name = "Alícuota")]
	[Column("ALICUO")]
	[Firebird("MONTOS")]
	[Descripcion("Alicuota fija de percepcion")]
	public decimal? Alicuo { get; set; }
	[Display(Name = "Minimo")]
	[Column("MINIMO")]
	[Firebird("MONTOS")]
	[Descripcion("Minimo a retener")]
	public decimal? Minimo { get; set; }
	[Display(Name = "Alícuota IVA")]
	[Column("IVA")]
	[Firebird("PORCENTAJES")]
	[Descripcion("LBL:Alícuota IVA")]
	public decimal? Iva { get; set; }
	[Display(Name = "Usa Padron")]
	[Column("PADRON")]
	[Descripcion("TIP:BOOLEAN\nLBL:Usa Padron\n\nSi usa padron")]
	public bool? Padron { get; set; }
	[MaxLength(100)]
	[Display(Name = "Url Padron")]
	[Column("URLPAD")]
	[Descripcion("LBL:Url Padron\nUrl del Padron")]
	public string? Urlpad { get; set; }
	[Required][MaxLength(12)]
	[Display(Name = "Cuenta")]
	[Column("CUENTA")]
	[Descripcion("Se usa para contabilizar separado al grabar sino toma la del autoasiento")]
	public string Cuenta { get; set; } = null!;
	[MaxLength(10)]
	[Display(Name = "Código")]
	[Column("CODIGO")]
	public string? Codigo { get; set; }
	[Display(Name = "Número C.M.")]
	[Column("NROCMU")]
	[Descripcion("LBL:Número C.M.")]
	public short? Nrocmu { get; set; }
	[Display(Name = "Porcentaje CM")]
	[Column("PORCMU")]
	[Firebird("MONTOS")]
	[Descripcion("LBL: Porcentaje CM")]
	public decimal? Porcmu { get; set; }
}
