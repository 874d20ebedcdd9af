using QuataTia.DTOs.Importaciones;

namespace SabioAPI.Services.Domain;

/// <summary>
/// EJECUCIÓN del Asistente de Importaciones.
/// </summary>
public interface IImportacionesEjecucionService
{
    /// <summary>Paso 2: campos a definir de la configuración.</summary>
    Task<List<ImportacionCampoADefinirDTO>> ObtenerCamposADefinirAsync(int numero);

    /// <summary>Paso 2: lista de variables temporales por tipo.</summary>
    Task<List<ImportacionLookupItemDTO>> ListarVarTempAsync(int tipo);

    /// <summary>Previsualización: lee las primeras filas del archivo y las muestra como en la grilla.</summary>
    Task<ImportacionPreviewResponseDTO> PrevisualizarAsync(int numero, int numArchivo,
        Stream archivo, string nombreArchivo, int cantFilas = 20,
        Dictionary<string, string>? pedidos = null, string? filtro = null);

    /// <summary>Ejecución masiva.</summary>
    Task<ImportacionEjecutarResponseDTO> EjecutarMasivoAsync(int numero, Stream archivo,
        string nombreArchivo, Dictionary<string, string> parametros, int? varTemp,
        Dictionary<string, string>? pedidos = null, int numArchivo = 0, string? filtro = null);

    /// <summary>
    /// Subida por partes (archivos grandes): arma una sesión temporal, recibe las partes en orden
    /// y las pega al temporal.
    /// </summary>
    ImportacionSubidaDTO IniciarSubida(ImportacionSubidaRequestDTO pedido);
    /// <summary>
    /// Receives one part of the upload whose id IniciarSubida returned. Parts are expected in
    /// order, and each one is appended to the same temporary file, so sending them out of order or
    /// skipping an index corrupts the file.
    /// </summary>
    Task GuardarParteAsync(string id, int indice, Stream cuerpo, CancellationToken ct);
    /// <summary>
    /// Synchronous. It discards the upload session and its temporary file, so
    /// PrevisualizarSubidaAsync and EjecutarSubidaAsync cannot use that id afterwards.
    /// </summary>
    void BorrarSubida(string id);

    /// <summary>Previsualización sobre la subida.</summary>
    Task<ImportacionPreviewResponseDTO> PrevisualizarSubidaAsync(int numero, ImportacionSubidaEjecutarRequestDTO pedido);

    /// <summary>Ejecución masiva sobre la subida; el avance se informa por <paramref name="avisar"/>.</summary>
    Task<ImportacionEjecutarResponseDTO> EjecutarSubidaAsync(int numero, ImportacionSubidaEjecutarRequestDTO pedido, Func<ImportacionProgresoDTO, Task> avisar, CancellationToken ct);

    /// <summary>
    /// Importación de prueba sobre la subida.
    /// </summary>
    Task<ImportacionEjecutarResponseDTO> ProbarSubidaAsync(ImportacionPruebaRequestDTO pedido, Func<ImportacionProgresoDTO, Task> avisar, CancellationToken ct);
}
