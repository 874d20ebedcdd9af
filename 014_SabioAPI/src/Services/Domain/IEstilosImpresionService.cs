using QuataTia.DTOs.EstilosImpresion;

namespace SabioAPI.Services.Domain;

/// <summary>
/// ABM de estilos de impresión (Altas de Comprobantes → Estilos Impres; FormEstImp.frm).
/// Tabla EstImpres + Variacion (líneas/columnas del diseñador).
/// </summary>
public interface IEstilosImpresionService
{
    /// <summary>Lista la grilla, opcionalmente desde un número.</summary>
    Task<EstilosImpresionListadoResponseDTO> ListarAsync(short? desdeNumero, string? filtro);

    /// <summary>Detalle de un estilo por IdEstImpre.</summary>
    Task<EstiloImpresionDetalleDTO?> ObtenerAsync(short numero);

    /// <summary>Masters para los combos.</summary>
    Task<EstilosImpresionLookupsDTO> ObtenerLookupsAsync();

    /// <summary>Alta de un estilo.</summary>
    Task<EstiloImpresionAbmResponseDTO> GrabarAsync(EstiloImpresionGrabarRequestDTO request);

    /// <summary>Modifica un estilo existente.</summary>
    Task<EstiloImpresionAbmResponseDTO> ModificarAsync(EstiloImpresionGrabarRequestDTO request);

    /// <summary>Borra un estilo.</summary>
    Task<EstiloImpresionAbmResponseDTO> EliminarAsync(short numero);

    /// <summary>
    /// Copia un estilo origen a un destino.
    /// </summary>
    Task<EstiloImpresionAbmResponseDTO> CopiarAsync(EstiloImpresionCopiarRequestDTO request);

    /// <summary>Guarda solo el Rptxml del estilo.</summary>
    Task<bool> ActualizarRptxmlAsync(short numero, string rptxml);

    /// <summary>
    /// Preview del diseñador con datos reales del comprobante elegido.
    /// </summary>
    /// <returns>Bytes del PDF, o null si no hay comprobante que mostrar.</returns>
    Task<byte[]?> PreviewPdfAsync(short numero, EstiloImpresionPreviewFiltroDTO filtro);

    /// <summary>
    /// Importa un modelo para el estilo y lo persiste.
    /// </summary>
    Task<EstiloImpresionAbmResponseDTO> ImportarModeloAsync(short numero);
}
