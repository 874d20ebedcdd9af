/*
 * Maps the IMG_MOVNOCONTA link table between non-accounting movements and images. Both columns
 * make up the primary key, so a movement can carry several images and an image can be linked to
 * several movements, but no pair can be repeated.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// VAR: Img_Movnoconta
///Imagenes por mov. no contables.
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// The foreign keys are declared with the image link first. Only the NCONTA link to
/// MOVNOCONTABLES.NUMINT cascades on delete and update.
/// </summary>
[Table("IMG_MOVNOCONTA"), Descripcion("Imagenes por mov. no contables."), ClavePrimaria("PK_IMG_NOCONTA"), ClaveForanea("FK_IMG_NOCONTA_IMAGEN", "IMAGEN", "IMAGENES", "NUMERO"), ClaveForanea("FK_IMG_NOCONTA_NCONTA", "NCONTA", "MOVNOCONTABLES", "NUMINT", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
public class Img_MovnocontaModel {
	#region columnas
	/// <summary>
	/// Nconta
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Nconta"), Column("NCONTA"), IsForeignKey(Tabla = "MOVNOCONTABLES", Campo = "NUMINT")]
	public int Nconta {get;set;}

	/// <summary>
	/// Imagen
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Imagen"), Column("IMAGEN"), IsForeignKey(Tabla = "IMAGENES", Campo = "NUMERO")]
	public int Imagen {get;set;}
	#endregion
}
}
