namespace SylaVel;

/// <summary>
/// Nombres de las columnas de ARTICULOS que leen las filas de artículos que se suben a la tienda web
/// (BEIntegracionesWC.ActualizarArticulos): descripción, código y precio de lista.
/// </summary>
public static class STOCK_
{
	public const string ARTDES_ = "DESCRI";
	public const string ARTCOD_ = "CODIGO";
	public const string ARTPRE_ = "PRELIS";
}
