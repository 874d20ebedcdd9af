/*
 * Maps the IMG_CUENTAS link table between accounts and images. Cuenta and Imagen together form the
 * primary key, so an account may hold several images and an image may be shared by several
 * accounts, but each pairing can be stored only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// VAR: Img_Cuentas
///Imagenes por Cuentas.
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// CASCADE on delete and update is declared only on the account link, keyed on CUENTAS.NUMINT; the
/// image link declares no such rule.
/// </summary>
[Table("IMG_CUENTAS"), Descripcion("Imagenes por Cuentas."), ClavePrimaria("PK_IMG_CUE"), ClaveForanea("FK_IMG_CUE_CUENTA", "CUENTA", "CUENTAS", "NUMINT", AlBorrar = "CASCADE", AlActualizar = "CASCADE"), ClaveForanea("FK_IMG_CUE_IMAGEN", "IMAGEN", "IMAGENES", "NUMERO")]
public class Img_CuentasModel {
	#region columnas
	/// <summary>
	/// Cuenta
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Cuenta"), Column("CUENTA"), IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
	public int Cuenta {get;set;}

	/// <summary>
	/// Imagen
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Imagen"), Column("IMAGEN"), IsForeignKey(Tabla = "IMAGENES", Campo = "NUMERO")]
	public int Imagen {get;set;}
	#endregion
}
}
