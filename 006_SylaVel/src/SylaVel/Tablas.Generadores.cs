namespace SylaVel;

/// <summary>
/// Textos ocultos (nombres de los generadores de números), que lee 004_BEComprobantes/src/BE_Comprobantes/Cae.Wsfex.cs.
/// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma hasta que
/// se carguen.
/// </summary>
public static class Tablas
{
	public static readonly string fexID;
}
