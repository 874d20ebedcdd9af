namespace SabioAPI.Services;

/// <summary>
/// Constantes del journal de bajas (REFERENCIASBORRADAS) que la conexión local exporta a la barra.
/// Ninguna fuente del árbol da sus números: salvo '03' (la marca del journal, según el comentario
/// de ComprobantesAdminService.ImportarAsync) son valores elegidos.
/// </summary>
public static class DbWebLocal
{
    public const short TipoLocalConex = 1;
    public const string CodTabComprobante = "COMPROBANTES";
    public const short OrdenBaja = 3;
    public const string ValorExportado = "03";
}
