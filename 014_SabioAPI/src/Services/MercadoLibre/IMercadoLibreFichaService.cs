using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Listing sheets for one marketplace publication. Preparing, simulating and changing category
/// build or compute sheets without publishing anything; only publishing sends them. Saving covers
/// price, shipping, missing attributes and warranty together, and confirming a price is a separate
/// step. The optional category, price and amount to receive let a simulation run before any of them
/// is known, while shipping cost is always required.
/// </summary>
public interface IMercadoLibreFichaService
{
    /// <summary>La ficha de una publicación.</summary>
    Task<MercadoLibreFichaDTO> FichaAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Guarda la ficha: el precio, el envío, los atributos que faltaban y la
    /// garantía.
    /// </summary>
    Task<MercadoLibreFichaDTO> GuardarFichaAsync(string id,
        MercadoLibreGuardarFichaRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Confirma el precio elegido para una publicación.
    /// </summary>
    Task<MercadoLibreMensajeDTO> ConfirmarPrecioAsync(string id, decimal precio,
        CancellationToken ct = default);

    /// <summary>'Preparar': arma las fichas sin publicar nada.</summary>
    Task<MercadoLibrePrepararDTO> PrepararAsync(List<string> codigos, CancellationToken ct = default);

    /// <summary>
    /// Calcula sin publicar ni guardar nada el envío y la comisión.
    /// </summary>
    Task<MercadoLibreSimulacionDTO> SimularAsync(string? categoria, decimal? precio,
        decimal envio, decimal? recibir, CancellationToken ct = default);

    /// <summary>
    /// 'Cambiar de categoría': vuelve a preparar el ítem con la nueva categoría.
    /// </summary>
    Task<MercadoLibrePrepararDTO> CambiarCategoriaAsync(
        MercadoLibrePreparadoDTO item, CancellationToken ct = default);

    /// <summary>'Publicar': devuelve el resultado.</summary>
    Task<MercadoLibreResultadoDTO> PublicarAsync(MercadoLibrePublicarRequestDTO pedido,
        CancellationToken ct = default, bool esperar = false);

    /// <summary>
    /// Las categorías que corresponden a un texto.
    /// </summary>
    Task<MercadoLibreCategoriasDTO> CategoriasAsync(string texto, CancellationToken ct = default);

    /// <summary>Una categoría con su árbol y sus atributos.</summary>
    Task<MercadoLibreCategoriaDTO> CategoriaAsync(string id, CancellationToken ct = default);
}
