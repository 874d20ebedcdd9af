using SabioAPI.Services.Playground.Fabrica;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Interfaces;

/// <summary>
/// Playground: la fábrica de proyectos operables a partir de un origen.
/// </summary>
public interface IPlaygroundFabricaService
{
    /// <summary>
    /// Synchronous snapshot of the factory state. Iniciar returns the same DTO type.
    /// </summary>
    PlaygroundFabricaEstadoDTO Estado();

    /// <summary>
    /// Inicia la construcción del proyecto y devuelve el estado inicial.
    /// </summary>
    PlaygroundFabricaEstadoDTO Iniciar(string origen, string perfil, string creador, int numeroUsuario,
        string? archivo = null, Func<string, Task<string?>>? alTerminar = null, bool copiaDeTrabajo = false, bool paraCortar = false, bool paraInvestigar = false);

    /// <summary>
    /// La plantilla del origen. Null si no se conoce.
    /// </summary>
    PlaygroundPlantillaClienteDTO? PlantillaDe(string origen);

    /// <summary>
    /// Si el origen tiene una construcción pendiente.
    /// </summary>
    bool Pendiente(string origen);

    /// <summary>
    /// Renombra el modelo con el <paramref name="perfil"/> dado.
    /// </summary>
    string Renombrar(string modelo, string perfil);

    /// <summary>Estimación de un alta.</summary>
    Task<EstimacionFabrica> EstimarAsync(string origen, string archivo, bool copiaDeTrabajo, CancellationToken ct);

    /// <summary>Búsqueda en el FTP de las entradas que coinciden con <paramref name="texto"/>.</summary>
    Task<List<string>> BuscarEnFtpAsync(string texto, CancellationToken ct);

    /// <summary>
    /// ¿El origen ya no está en el FTP?
    /// null si lo está; si no, el mensaje del aviso.
    /// </summary>
    Task<string?> OrigenInexistenteAsync(string origen, CancellationToken ct);
}
