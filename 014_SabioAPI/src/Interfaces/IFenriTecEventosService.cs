namespace SabioAPI.Interfaces;

/// <summary>
/// Handles delivery notifications that arrive as SNS message bodies.
/// </summary>
public interface IFenriTecEventosService
{
    /// <summary>Procesa y guarda los eventos de un cuerpo SNS recibido. Devuelve la cantidad de eventos procesados.</summary>
    Task<int> ProcesarCuerpoAsync(string cuerpo, CancellationToken cancellationToken = default);
}
