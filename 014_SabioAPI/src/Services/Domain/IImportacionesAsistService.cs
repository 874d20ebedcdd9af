using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Importaciones;

namespace SabioAPI.Services.Domain;

/// <summary>
/// ABM de CONFIGURACIÓN del Asistente de Importaciones (Altas de Comprobantes → Configuración de Importaciones).
/// NO es el asistente de ejecución.
/// </summary>
public interface IImportacionesAsistService
{
    /// <summary>Grilla de configuraciones (Numero,Tipo1,Tipo2,Descripcion), orden Numero.</summary>
    Task<ImportacionesListadoResponseDTO> ListarAsync(string? filtro);

    /// <summary>Configuración completa por Numero (cabecera + archivos + subarchivos).</summary>
    Task<ImportacionConfigDTO?> ObtenerConfigAsync(int numero);

    /// <summary>Alta o Modificar (INSERT o UPDATE de cabecera).</summary>
    Task<ImportacionAbmResponseDTO> GrabarAsync(ImportacionGrabarRequestDTO request);

    /// <summary>Elimina la configuración del número.</summary>
    Task<ImportacionAbmResponseDTO> EliminarAsync(int numero);

    /// <summary>Maestros de los combos.</summary>
    Task<ImportacionesLookupsDTO> ObtenerLookupsAsync();

    /// <summary>Campos de un archivo de la configuración.</summary>
    Task<ImportacionColumnasArchivoDTO> ObtenerColumnasArchivoAsync(int numArchivo);

    /// <summary>Guarda los archivos de la configuración.</summary>
    Task<ImportacionAbmResponseDTO> GrabarArchivosAsync(ImportacionArchivosGrabarRequestDTO request);

    /// <summary>Exportar una config a XML.</summary>
    Task<byte[]> ExportarXmlAsync(int numero);

    /// <summary>
    /// Importar un XML exportado; <paramref name="reemplazar"/> indica si reemplaza la configuración existente.
    /// </summary>
    Task<ImportacionAbmResponseDTO> ImportarXmlAsync(Stream xmlStream, bool reemplazar);

    /// <summary>
    /// Alta/Modificación masiva en bloque de la configuración.
    /// </summary>
    Task<ImportacionAbmResponseDTO> GrabarImportacionMasivaAsync(ImportacionCabeceraDTO cabecera);
}
