/*
 * Maps the CHOXTRA link table, which pairs drivers with transport companies. It holds only the two
 * foreign key columns, and together they form the primary key, so each driver and company pair can
 * appear only once.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace SabioDbContext;

/// <summary>
/// Choferes por empresas de transporte.
/// </summary>
[Table("CHOXTRA")]
[Descripcion("Choferes por empresas de transporte.")]
[ClavePrimaria("PK_CHOXTRA")]
[ClaveForanea("FK_CHOXTRA_REFERENCE_CHOFERES", "NUMCHO", "CHOFERES", "NUMERO")]
[ClaveForanea("FK_CHOXTRA_REFERENCE_TRANSPOR", "NUMTRA", "TRANSPORTES", "CUENTA")]
public class ChoxtraModel
{
	/// <summary>
	/// Points at the CUENTA column of TRANSPORTES, not at NUMERO.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Column("NUMTRA")]
	[Display(Name = "Transporte")]
	[IsForeignKey(Tabla = "TRANSPORTES", Campo = "CUENTA")]
	public int Numtra { get; set; }

	[IsPrimaryKey]
	[Required]
	[Column("NUMCHO")]
	[Display(Name = "Chofer")]
	[IsForeignKey(Tabla = "CHOFERES", Campo = "NUMERO")]
	public short Numcho { get; set; }
}
