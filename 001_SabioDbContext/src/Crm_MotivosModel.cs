/*
 * Maps CRM_MOTIVOS, the reasons an incident can be filed under. Like CRM_ESTADOS, each reason
 * belongs to one relationship type.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_MOTIVOS")]
[Descripcion("En modulo CRM, define los motivos de los incidentes segun el tipo de relacion. Por ejemplo en soporte ARCA caido, capacitacion, bugs, etc.")]
[ClavePrimaria("PK_CRM_MOTIVOS")]
[ClaveForanea("FK_CRM_MOTIVOS_TIPORELACION", "TIPORELACION", "CRM_TIPO_RELACIONES", "NUMERO")]
public class Crm_MotivosModel
{
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Número")]
	[Schema.Column("NUMERO")]
	public int Numero { get; set; }

	[Required]
	[MaxLength(40)]
	[Display( Name= "Nombre")]
	[Schema.Column("NOMBRE")]
	public string Nombre { get; set; }

	/// <summary>
	/// Required link to CRM_TIPO_RELACIONES. Reasons are defined per relationship type, so reading
	/// the ones that apply to a given type means filtering on this column.
	/// </summary>
	[Required]
	[Display( Name= "Tiporelacion")]
	[Schema.Column("TIPORELACION")]
	[IsForeignKey(Tabla="CRM_TIPO_RELACIONES", Campo="NUMERO" )]
	public int Tiporelacion { get; set; }

}
