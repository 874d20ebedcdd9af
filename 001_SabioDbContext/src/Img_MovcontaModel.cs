/*
 * Maps the IMG_MOVCONTA link table between accounting entries and images. The primary key spans
 * both columns, so one entry can carry many images and one image can be tied to many entries, with
 * each pair stored only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// ART: Img_Movconta
///Imagenes por mov contables.
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// Conta points at MOVCONTABLES.ASIENT with CASCADE declared for both delete and update. The image
/// link to IMAGENES.NUMERO carries no cascade setting.
/// </summary>
[Table("IMG_MOVCONTA"), Descripcion("Imagenes por mov contables."), ClavePrimaria("PK_IMG_CONTA"), ClaveForanea("FK_IMG_CONTA_CONTA", "CONTA", "MOVCONTABLES", "ASIENT", AlBorrar = "CASCADE", AlActualizar = "CASCADE"), ClaveForanea("FK_IMG_CONTA_IMAGEN", "IMAGEN", "IMAGENES", "NUMERO")]
public class Img_MovcontaModel {
	#region columnas
	/// <summary>
	/// Conta
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Conta"), Column("CONTA"), IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
	public int Conta {get;set;}

	/// <summary>
	/// Imagen
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Imagen"), Column("IMAGEN"), IsForeignKey(Tabla = "IMAGENES", Campo = "NUMERO")]
	public int Imagen {get;set;}
	#endregion
}
}
