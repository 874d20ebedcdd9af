using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Escritorio;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services.Domain;

/// <summary>Datos del escritorio WEB.</summary>
public interface IEscritorioDatosService
{
    /// <summary>
    /// Escritorio: parámetros del escritorio como filas.
    /// </summary>
    Task<EscritorioFilasResponse> ParametrosAsync();

    /// <summary>
    /// Escritorio: datos de la sesión que muestra el header inferior —
    /// razón social de la empresa, hora actual y login del operador autenticado.
    /// </summary>
    Task<EscritorioSesionResponse> SesionAsync();

    /// <summary>
    /// Escritorio: descuentos por artículo para la miniventana informativa del Escaneo.
    /// </summary>
    Task<EscritorioDescuentosVentaResponse> DescuentosVentaAsync(EscritorioDescuentosVentaRequest request);

    /// <summary>
    /// Escritorio: devuelve las filas pedidas por el cliente.
    /// </summary>
    Task<EscritorioFilasResponse> FilasAsync(EscritorioFilasRequest request);

    /// <summary>
    /// Escritorio: fecha dd/MM/yyyy del servidor.
    /// </summary>
    EscritorioFechaResponse Fecha();

    /// <summary>Escritorio: datos para imprimir un registro con el estilo indicado.</summary>
    Task<DatosReporteResponseDTO> DatosImpresionAsync(string tabla, int id, short estilo, short tipo);

    /// <summary>Escritorio: registra una entrada de log del cliente.</summary>
    Task<ResponseModelDTO> LogAsync(EscritorioLogRequest request);
}
