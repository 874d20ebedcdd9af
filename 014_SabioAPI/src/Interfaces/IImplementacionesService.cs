/*
 * Declares the business contract of the implementation portal, where every call is keyed by a
 * tenant alias and, for one implementation, by an integer number. Calls that change an
 * implementation take the acting user's number and return the file DTO, so a caller can redraw
 * from the result. Other groups take landing-page requests and their demo, and the survey steps
 * the customer fills in, which return the survey DTO. The last two calls copy answers or applied
 * questions from the alias into a demo alias.
 */
using QuataTia.DTOs.Implementaciones;

namespace SabioAPI.Interfaces;

// Portal de Implementaciones: el servicio de negocio que coordina los pasos.
public interface IImplementacionesService
{
    Task<ImplementacionesListaDTO> ListarAsync(string alias, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> FichaAsync(string alias, int numero, CancellationToken ct = default);
    /// <summary>
    /// The caller passes in both the user number and the demo-creation flag, so the options
    /// returned can depend on them.
    /// </summary>
    Task<ImplementacionesOpcionesDTO> OpcionesAsync(string alias, int usuario, bool puedeCrearDemos, CancellationToken ct = default);
    Task<ImplementacionCuentasDTO> BuscarCuentasAsync(string alias, string texto, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> CrearAsync(string alias, ImplementacionGuardarDTO datos, int usuario, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> GuardarAsync(string alias, int numero, ImplementacionGuardarDTO datos, int usuario, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> CambiarEstadoAsync(string alias, int numero, ImplementacionEstadoDTO cambio, int usuario, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> CambiarPasoAsync(string alias, int numero, int paso, ImplementacionPasoCambioDTO cambio, int usuario, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> VincularDemoAsync(string alias, int numero, ImplementacionDemoVinculoDTO vinculo, int usuario, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> ArmarPlanAsync(string alias, int numero, ImplementacionPlanArmarDTO pedido, int usuario, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> AnotarAsync(string alias, int numero, ImplementacionNotaDTO nota, int usuario, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other per-implementation writes, this returns an access DTO rather than the file,
    /// and the caller must supply the portal URL.
    /// </summary>
    Task<ImplementacionAccesoDTO> GenerarAccesoAsync(string alias, int numero, int usuario, string urlPortal, CancellationToken ct = default);
    Task<ImplementacionFichaDTO> MarcarAccesoEnviadoAsync(string alias, int numero, int usuario, CancellationToken ct = default);

    // Pedido desde la landing.
    Task<bool> EsPedidoDeLaLandingAsync(string alias, int cuenta, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle getting no number back; piezas is optional
    /// and defaults to null.
    /// </summary>
    Task<int?> RegistrarPedidoAsync(string alias, string nombre, int cuenta, string contacto, string plantilla, string rubro, int ticket, string pedido,
        IReadOnlyDictionary<string, bool>? piezas = null, CancellationToken ct = default);
    Task DemoCreadaAsync(string alias, string aliasDemo, string nombre, int cuenta, string modelo, int usuario, CancellationToken ct = default);

    // Relevamiento (pasos que completa el cliente).
    Task<ImplementacionRelevamientoDTO> RelevamientoAsync(string alias, int numero, CancellationToken ct = default);
    Task<ImplementacionRelevamientoDTO> ResponderAsync(string alias, int numero, ImplementacionResponderDTO pedido, int usuario, CancellationToken ct = default);
    Task<ImplementacionRelevamientoDTO> ConfigurarAsync(string alias, int numero, ImplementacionConfigurarDTO pedido, int usuario, CancellationToken ct = default);
    Task<ImplementacionRelevamientoDTO> CambiarPiezaAsync(string alias, int numero, string pieza, ImplementacionPiezaCambioDTO cambio, int usuario, CancellationToken ct = default);
    /// <summary>
    /// Takes the cuit as a plain string and has no user parameter, unlike CargarDeArcaAsync, which
    /// takes a user number and returns the survey.
    /// </summary>
    Task<ImplementacionArcaDTO> ConsultarArcaAsync(string alias, int numero, string cuit, CancellationToken ct = default);
    Task<ImplementacionRelevamientoDTO> CargarDeArcaAsync(string alias, int numero, ImplementacionArcaCargarDTO pedido, int usuario, CancellationToken ct = default);

    // Espejo hacia la demo.
    /// <summary>Las respuestas indicadas se copian a la demo.</summary>
    Task EspejarRespuestasAsync(string alias, string aliasDemo, IReadOnlyCollection<string> preguntas, CancellationToken ct = default);
    /// <summary>Las preguntas aplicadas se copian a la demo.</summary>
    Task AplicadasEnLaDemoAsync(string alias, string aliasDemo, IReadOnlyCollection<string> preguntas, int usuario, CancellationToken ct = default);
}
