using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// GSM: Guias
///Son las guias de entrega para la hoja de ruta de los despacho por rutas.
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// Delivery guide for route dispatch. CUENTA, TRANSP, VEHICU, CHOFER, NUMRUT and ORIGEN are
/// declared foreign keys and are non-nullable here, so a guide can only be saved once it names a
/// real account, carrier, vehicle, driver, route and origin depot. Their keys must match the
/// referenced columns: VEHICU, CHOFER and ORIGEN are short because those tables key on a short
/// NUMERO, while TRANSP points at TRANSPORTES.CUENTA rather than a NUMERO. REMITO, FACTUR and
/// DESTIN are plain nullable ints with no declared key, so the database does not check them against
/// any table. KILOS and MONTO share the Firebird MONTOS domain, so their precision changes together
/// with that domain.
/// </summary>
[Table("GUIAS"), Descripcion("Son las guias de entrega para la hoja de ruta de los despacho por rutas."), ClavePrimaria("PK_GUIAS"), ClaveForanea("FK_GUIAS_CHOFER", "CHOFER", "CHOFERES", "NUMERO"), ClaveForanea("FK_GUIAS_CUENTA", "CUENTA", "CUENTAS", "NUMINT"), ClaveForanea("FK_GUIAS_ORIGEN", "ORIGEN", "DEPOSITOS", "NUMERO"), ClaveForanea("FK_GUIAS_RUTAS", "NUMRUT", "RUTAS", "NUMERO"), ClaveForanea("FK_GUIAS_TRANSP", "TRANSP", "TRANSPORTES", "CUENTA"), ClaveForanea("FK_GUIAS_VEHICU", "VEHICU", "VEHICULOS", "NUMERO")]
public class GuiasModel {
	#region columnas
	/// <summary>
	/// Número
	/// </summary>
	[IsPrimaryKey, Required, Display(Name= "Número"), Column("NUMERO")]
	public int Numero {get;set;}

	/// <summary>
	/// Cuenta
	/// </summary>
	[Display(Name= "Cuenta"), Column("CUENTA"), IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
	public int Cuenta {get;set;}

	/// <summary>
	/// Remito
	/// </summary>
	[Display(Name= "Remito"), Column("REMITO")]
	public int? Remito {get;set;}

	/// <summary>
	/// Factur
	/// </summary>
	[Display(Name= "Factur"), Column("FACTUR")]
	public int? Factur {get;set;}

	/// <summary>
	/// Transp
	/// </summary>
	[Display(Name= "Transp"), Column("TRANSP"), IsForeignKey(Tabla = "TRANSPORTES", Campo = "CUENTA")]
	public int Transp {get;set;}

	/// <summary>
	/// Vehicu
	/// </summary>
	[Display(Name= "Vehicu"), Column("VEHICU"), IsForeignKey(Tabla = "VEHICULOS", Campo = "NUMERO")]
	public short Vehicu {get;set;}

	/// <summary>
	/// Chofer
	/// </summary>
	[Display(Name= "Chofer"), Column("CHOFER"), IsForeignKey(Tabla = "CHOFERES", Campo = "NUMERO")]
	public short Chofer {get;set;}

	/// <summary>
	/// Feccar
	/// </summary>
	[Display(Name= "Feccar"), Column("FECCAR")]
	public DateTime? Feccar {get;set;}

	/// <summary>
	/// Descripción
	/// </summary>
	[MaxLength(1024), Display(Name= "Descripción"), Column("DESCRI")]
	public string? Descri {get;set;}

	/// <summary>
	/// Bultos
	/// </summary>
	[Display(Name= "Bultos"), Column("BULTOS")]
	public int? Bultos {get;set;}

	/// <summary>
	/// Kilos
	/// </summary>
	[Display(Name= "Kilos"), Column("KILOS"), Firebird("MONTOS")]
	public decimal? Kilos {get;set;}

	/// <summary>
	/// Despag
	/// </summary>
	[MaxLength(40), Display(Name= "Despag"), Column("DESPAG")]
	public string? Despag {get;set;}

	/// <summary>
	/// Envase
	/// </summary>
	[MaxLength(40), Display(Name= "Envase"), Column("ENVASE")]
	public string? Envase {get;set;}

	/// <summary>
	/// Monto
	/// </summary>
	[Display(Name= "Monto"), Column("MONTO"), Firebird("MONTOS")]
	public decimal? Monto {get;set;}

	/// <summary>
	/// Numrut
	/// </summary>
	[Display(Name= "Numrut"), Column("NUMRUT"), IsForeignKey(Tabla = "RUTAS", Campo = "NUMERO")]
	public int Numrut {get;set;}

	/// <summary>
	/// Origen
	/// </summary>
	[Display(Name= "Origen"), Column("ORIGEN"), IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
	public short Origen {get;set;}

	/// <summary>
	/// Destin
	/// </summary>
	[Display(Name= "Destin"), Column("DESTIN")]
	public int? Destin {get;set;}
	#endregion
}
}
