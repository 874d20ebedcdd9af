/*
 * Maps IMPUTACIONES rows onto ImputacionesModel, the catalogue of accounting imputations that
 * autoasientos refer to by number. Each row pairs a short Numero with a required Nombre, plus the
 * nullable Esconta flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("IMPUTACIONES")]
[Descripcion("Son la imputaciones contables utilizadas en los autoasientos:\n1    Compras Varias\n2    IVA Crédito Fiscal\n3    Proveedores\n4    Ventas Varias\n5    IVA Débito Fiscal\n6    Deudores por Ventas\n7    Percepciones IVA\n8    Descuentos por Ventas\n9    Cajas\n10   Cheques en Cartera\n11   Bancos\n12   Percepciones Ing.Brutos\n13   Retenciones IVA (Cobranza)\n14   Retenciones Ing.Brutos (Cobranza)\n15   Retenciones Ganancias (Cobranza)\n16   Retenciones IVA (Pagos)\n17   Retenciones Ing.Brutos (Pagos)\n18   Retenciones Ganancias (Pagos)\n19   Ingresos por Deducciones\n20   Egresos por Deducciones\n21   Anticipos a Proveedores\n22   Anticipos a Deudores\n23   Ingresos por Deducciones 2\n24   Egresos por Deducciones 2\n25   Descuentos por Cobros\n26   Tarjetas\n27   Presentación de Tarjetas\n28   Retenciones Municipales x Cobranzas\n29   Retenciones Municipales x Pagos\n30   Retenciones Varias x Cobranzas\n31   Retenciones Varias x Pagos\n32   Percepciones Ganancias\n33   Percepciones Varias\n34   Impuestos Internos")]
[ClavePrimaria("PK_IMPUTACIONES")]
public class ImputacionesModel
{
	/// <summary>
	/// Numero is a short key, and the codes listed on the class run from 1 to 34, well within its
	/// range.
	/// </summary>
	[IsPrimaryKey][Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	public short Numero { get; set; }
	/// <summary>
	/// Nombre is required, limited to 40 characters, and starts as null, despite its non-nullable
	/// type, until assigned.
	/// </summary>
	[Required][MaxLength(40)]
	[Display(Name = "Nombre")]
	[Column("NOMBRE")]
	public string Nombre { get; set; } = null!;

	/// <summary>
	/// Marca las imputaciones contables (AutoasientoItemDTO.Esconta).
	/// </summary>
	[Display(Name = "Esconta")]
	[Column("ESCONTA")]
	public bool? Esconta { get; set; }
}
