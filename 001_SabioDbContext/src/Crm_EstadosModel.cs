/*
 * Maps CRM_ESTADOS, the states an incident can take. Each state belongs to one relationship type.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_ESTADOS")]
[Descripcion("En modulo CRM, son los estados de los incidentes por cada tipo de relacion, por ejemplo en Soporte, sera nuevo, en proceso y resuelto con exito o descartado.")]
[ClavePrimaria("PK_CRM_ESTADOS")]
[ClaveForanea("FK_CRM_ESTADOS_TIPORELACION", "TIPORELACION", "CRM_TIPO_RELACIONES", "NUMERO")]
public class Crm_EstadosModel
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
	/// Required link to CRM_TIPO_RELACIONES. States are defined per relationship type, so a name
	/// such as nuevo can appear once for each type, each time with a different Numero.
	/// </summary>
	[Required]
	[Display( Name= "Tiporelacion")]
	[Schema.Column("TIPORELACION")]
	[IsForeignKey(Tabla="CRM_TIPO_RELACIONES", Campo="NUMERO" )]
	public int Tiporelacion { get; set; }

}
