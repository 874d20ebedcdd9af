namespace SylaVel;

/// <summary>
/// Nombres de las columnas de IMAGENES que leen las filas de BEStock.ObtenerImagenesFromCodArt ("SELECT I.* ..."):
/// el número, los bytes y el orden de la imagen.
/// </summary>
public static class IMAGENES_
{
	public const string IMGNRO_ = "NUMERO";
	public const string IMGIMG_ = "IMAGEN";
	public const string IMGORDEN_ = "ORDEN";
}
