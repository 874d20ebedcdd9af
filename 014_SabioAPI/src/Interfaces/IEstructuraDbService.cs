using QuataTia.DTOs.Consola.Estructura;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio de "Estructura DB": analiza el esquema de un alias y aplica los
/// items elegidos.
/// </summary>
public interface IEstructuraDbService
{
    /// <summary>Analiza el esquema del alias.</summary>
    IAsyncEnumerable<EstructuraEventoDTO> AnalizarAsync(string alias, CancellationToken cancellationToken);

    /// <summary>Aplica los items elegidos.</summary>
    IAsyncEnumerable<EstructuraAplicarEventoDTO> AplicarAsync(EstructuraAplicarRequestDTO request, CancellationToken cancellationToken);
}
