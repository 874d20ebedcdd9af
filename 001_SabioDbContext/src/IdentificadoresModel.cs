using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// GSM: Identificadores
///Maestro de identificadores de cuenta: 1-CUIT,2-CUIL,3-DNI
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// Master of account identifier types; its own description lists the codes as 1-CUIT, 2-CUIL,
/// 3-DNI. NUMERO is a short key assigned by hand, since there is no key generator. CODIVA carries
/// the AFIP code label; VALIDA is a nullable short flag whose meaning is not set here.
/// </summary>
[Table("IDENTIFICADORES"), Descripcion("Maestro de identificadores de cuenta: 1-CUIT,2-CUIL,3-DNI"), ClavePrimaria("PK_IDENTIFICADORES")]
public class IdentificadoresModel {
	#region columnas
	/// <summary>
	/// Número
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Número"), Column("NUMERO")]
	public short Numero {get;set;}

	/// <summary>
	/// Nombre
	/// </summary>
	[Required, MaxLength(40), Display(Name= "Nombre"), Column("NOMBRE")]
	public string? Nombre {get;set;}

	/// <summary>
	/// Valida
	/// </summary>
	[Display(Name= "Valida"), Column("VALIDA")]
	public short? Valida {get;set;}

	/// <summary>
	/// Cod.AFIP.
	/// </summary>
	[Display(Name= "Cod.AFIP."), Column("CODIVA"), Descripcion("LBL:Cod.AFIP.")]
	public short? Codiva {get;set;}
	#endregion
}
}
