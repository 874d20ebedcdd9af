using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// ART: Imagenes
///Maestro de imagenes, se usan asociadas a articulos, cuentas, comprobantes, etc
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// Master image table shared by articles, accounts and journal entries. TIPO and NOMBRE are unique
/// together, so the same name may repeat under another type but not within one type. NUMERO comes
/// from GEN_IMG. IMAGEN keeps the bytes in the row, while PATORI and URL hold paths of up to 250
/// characters. Deleting a row is blocked while any IMG_* link still references it, because none of
/// those links cascade from this side.
/// </summary>
[Table("IMAGENES"), Descripcion("Maestro de imagenes, se usan asociadas a articulos, cuentas, comprobantes, etc"), ClavePrimaria("PK_IMAGENES"), ClaveUnica("UK_IMAGENES_1", "TIPO,NOMBRE"), ClaveForanea("FK_IMAGENES", "TIPO", "TIPOIMAGENES", "NUMERO"), SabioPkGenerator("GEN_IMG")]
public class ImagenesModel {
	#region columnas
	/// <summary>
	/// Número
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Número"), Column("NUMERO")]
	public int Numero {get;set;}

	/// <summary>
	/// Tipo
	/// </summary>
	[Required, Display(Name= "Tipo"), Column("TIPO"), IsForeignKey(Tabla = "TIPOIMAGENES", Campo = "NUMERO")]
	public short Tipo {get;set;}

	/// <summary>
	/// Nombre
	/// </summary>
	[MaxLength(60), Display(Name= "Nombre"), Column("NOMBRE")]
	public string? Nombre {get;set;}

	/// <summary>
	/// Patori
	/// </summary>
	[MaxLength(250), Display(Name= "Patori"), Column("PATORI")]
	public string? Patori {get;set;}

	/// <summary>
	/// Imagen
	/// </summary>
	[Display(Name= "Imagen"), Column("IMAGEN")]
	public byte[]? Imagen {get;set;}

	/// <summary>
	/// Wooid
	/// </summary>
	[Display(Name= "Wooid"), Column("WOOID")]
	public int? Wooid {get;set;}

	/// <summary>
	/// Alt
	/// </summary>
	[MaxLength(100), Display(Name= "Alt"), Column("ALT")]
	public string? Alt {get;set;}

	/// <summary>
	/// Url
	/// </summary>
	[MaxLength(250), Display(Name= "Url"), Column("URL")]
	public string? Url {get;set;}

	/// <summary>
	/// Orden
	/// </summary>
	[Display(Name= "Orden"), Column("ORDEN")]
	public short? Orden {get;set;}
	#endregion
}
}
