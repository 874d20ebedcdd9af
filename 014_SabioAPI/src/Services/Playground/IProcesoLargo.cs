using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// Un proceso que vive en su propio trabajo en segundo plano y se avanza por pasos: cada uno lee lo que el anterior dejó y deja documentado qué hizo, para que quien consulta siempre sepa por dónde va.
    /// </summary>
    public interface IProcesoLargo
    {
        /// <summary>
        /// Identifies the kind of process; each implementation supplies its own value.
        /// </summary>
        string Tipo { get; }

        /// <summary>Los pasos, cada uno con su camino de interfaz.</summary>
        IReadOnlyList<(string Id, string Nombre)> Pasos { get; }

        /// <summary>Hace un paso. A partir del segundo lee los datos del anterior y los suyos quedan registrados.</summary>
        Task EjecutarPasoAsync(string paso, ContextoPaso contexto, CancellationToken ct);

        /// <summary>Lo deshace todo al cancelar, para que una prueba no deje decidido nada.</summary>
        Task DescartarAsync(PlaygroundTrabajoLargoDTO trabajo, IReadOnlyDictionary<string, string> datos, CancellationToken ct);
    }
}
