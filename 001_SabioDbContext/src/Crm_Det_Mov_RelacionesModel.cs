/*
 * Maps CRM_DET_MOV_RELACIONES, the content pieces of one interaction. Each row belongs to a
 * CRM_MOV_RELACIONES entry through Movrelacion. It holds text, binary data or both, and Tipomedia
 * gives its type.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_DET_MOV_RELACIONES")]
[Descripcion("Modulo CRM. Registra el detalle de textos y multimedia asociada a cada interaccion de agente y/o cliente.")]
[ClavePrimaria("PK_CRM_DET_MOV_RELACIONES")]
[ClaveForanea("FK_CRM_DET_MOV_RELACIONES_MOVRELACION", "MOVRELACION", "CRM_MOV_RELACIONES", "NUMERO")]
[ClaveForanea("FK_CRM_DET_MOV_RELACIONES_TIPOMEDIA", "TIPOMEDIA", "CRM_TIPOMEDIA", "NUMERO")]
public class Crm_Det_Mov_RelacionesModel
{
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Número")]
	[Schema.Column("NUMERO")]
	public int Numero { get; set; }

	[Required]
	[Display( Name= "Movrelacion")]
	[Schema.Column("MOVRELACION")]
	[IsForeignKey(Tabla="CRM_MOV_RELACIONES", Campo="NUMERO" )]
	public int Movrelacion { get; set; }

	[Required]
	[Display( Name= "Tipomedia")]
	[Schema.Column("TIPOMEDIA")]
	[IsForeignKey(Tabla="CRM_TIPOMEDIA", Campo="NUMERO" )]
	public int Tipomedia { get; set; }

	/// <summary>
	/// 2147483647 is int.MaxValue, so this length check puts no practical limit on the text.
	/// </summary>
	[MaxLength(2147483647)]
	[Display( Name= "Texto")]
	[Schema.Column("TEXTO")]
	public string? Texto { get; set; }

	/// <summary>
	/// Raw bytes of the attachment. Archivo holds the file name that the agent sees and downloads.
	/// </summary>
	[Display( Name= "Data")]
	[Schema.Column("DATA")]
	public byte[]? Data { get; set; }

	[MaxLength(200)]
	[Display( Name= "Archivo")]
	[Schema.Column("ARCHIVO")]
	[Descripcion("LBL:Archivo\nDES:Nombre del archivo adjunto al mensaje (el que ve y descarga el agente).")]
	public string? Archivo { get; set; }

}
