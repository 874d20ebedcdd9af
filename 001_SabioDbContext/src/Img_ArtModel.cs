/*
 * Maps the IMG_ART link table. Each row pairs an article code with an image number, and because
 * both columns form the primary key, an article can carry many images and an image can serve many
 * articles, but each pair can appear only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// ART: Img_Art
///Imagenes por articulos
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// Only the article link declares CASCADE on delete and on update; the link to IMAGENES sets
/// neither.
/// </summary>
[Table("IMG_ART"), Descripcion("Imagenes por articulos"), ClavePrimaria("PK_IMG_ART"), ClaveForanea("FK_IMG_ART_CODART", "CODART", "ARTICULOS", "CODIGO", AlBorrar = "CASCADE", AlActualizar = "CASCADE"), ClaveForanea("FK_IMG_ART_IMAGEN", "IMAGEN", "IMAGENES", "NUMERO")]
public class Img_ArtModel {
	#region columnas
	/// <summary>
	/// Código
	/// </summary>
	[IsPrimaryKey, Required, MaxLength(20), Display(Name= "Código"), Column("CODART"), IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
	public string? Codart {get;set;}

	/// <summary>
	/// Imagen
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Imagen"), Column("IMAGEN"), IsForeignKey(Tabla = "IMAGENES", Campo = "NUMERO")]
	public int Imagen {get;set;}
	#endregion
}
}
