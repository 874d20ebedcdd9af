using QuataTia.DTOs.Noticias;

namespace SabioAPI.Services.Noticias;

/// <summary>
/// News feed for the panel. The feed returns what is already stored so the screen opens without
/// waiting for a refresh. Older news pages back from a date, with optional count and topic. Saving
/// topics and refreshing both return the resulting feed.
/// </summary>
public interface INoticiasService
{
    /// <summary>Para el panel: la pantalla arranca con lo que ya guardo.</summary>
    Task<NoticiasFeedDTO> FeedAsync(CancellationToken ct);

    /// <summary>Noticias anteriores a una fecha.</summary>
    Task<NoticiasFeedDTO> AnterioresAsync(DateTime antes, int? cantidad, string? tema,
        CancellationToken ct);

    /// <summary>La noticia completa.</summary>
    Task<NoticiaRespuestaDTO> NoticiaAsync(string id, CancellationToken ct);

    /// <summary>Guarda los temas elegidos.</summary>
    Task<NoticiasFeedDTO> GuardarTemasAsync(List<string> temas, CancellationToken ct);

    /// <summary>Cambia el estado de una noticia.</summary>
    Task<NoticiaRespuestaDTO> EstadoAsync(string id, NoticiaEstadoRequestDTO estado,
        CancellationToken ct);

    /// <summary>Actualiza las noticias.</summary>
    Task<NoticiasFeedDTO> ActualizarAsync(CancellationToken ct);

    /// <summary>Los intereses que corresponden a un texto.</summary>
    Task<NoticiasFeedDTO> InteresesAsync(string texto, CancellationToken ct);
}
