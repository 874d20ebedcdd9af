using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Interfaces;

/// <summary>
/// Sub-etapa P0a — motor del entorno de pruebas (Playground). Gobierna el ciclo de vida de
/// las demos de SabiO: las crea sobre una base privada y desechable, guarda siempre sus
/// preguntas y respuestas, las borra y las regenera cuando se pide.
/// </summary>
public interface IPlaygroundService
{
    /// <summary>Listado de las demos (P0a-4).</summary>
    PlaygroundDemosResponseDTO Listar();

    /// <summary>El maestro de modelos de IA — lo que se elige al crear la demo (P0a-1).</summary>
    PlaygroundModelosResponseDTO Modelos();

    /// <summary>
    /// Writes one configuration key of the company behind the demo alias and returns a message for
    /// the operator.
    /// </summary>
    string ConfigurarEmpresa(string alias, string clave, string valor);

    /// <summary>
    /// Same as ConfigurarEmpresa but for the AI settings of the demo alias.
    /// </summary>
    string ConfigurarIa(string alias, string clave, string valor);

    /// <summary>
    /// Takes no alias, so the value applies to the front-end configuration as a whole, not to one
    /// demo.
    /// </summary>
    string ConfigurarFront(string clave, string valor);

    /// <summary>
    /// Clears the cached state tied to the demo alias; the returned string reports the outcome.
    /// </summary>
    Task<string> LimpiarCachesAsync(string alias, CancellationToken ct);

    /// <summary>
    /// Una demo con todo lo guardado: respuestas, flujos y estado de la base. Devuelve null
    /// si el alias no existe — el controlador lo responde 404 (P0a-2, P0a-6).
    /// </summary>
    PlaygroundDemoResponseDTO? Obtener(string alias);

    /// <summary>
    /// El corazón: toma las preguntas del cuestionario y las respuestas (las dadas y las
    /// que faltaban por su valor por omisión), arma el archivo, crea la base desechable y
    /// la carga.
    ///
    /// Las respuestas que la persona no dio se guardan con su valor por omisión y ella ve
    /// cuáles cayeron así, una por una (P0a-3).
    /// </summary>
    Task<PlaygroundDemoResponseDTO> CrearAsync(PlaygroundCrearRequestDTO pedido, string usuario, int numeroUsuario, CancellationToken ct);

    /// <summary>
    /// Tira el archivo viejo y arma uno nuevo con todas las respuestas guardadas — es el
    /// botón cuando se cambia la idea (P0a-4).
    /// </summary>
    Task<PlaygroundDemoResponseDTO> ResponderAsync(string alias, Dictionary<string, string> respuestas, bool espejar = true, CancellationToken ct = default);

    /// <summary>Borra la demo y su base (P0a-4).</summary>
    Task<ResponseModelDTO> BorrarAsync(string alias, CancellationToken ct);

    /// <summary>
    /// Una demo vieja se extiende cuando se entra a probarla (P0a-5). Devuelve la demo como quedó.
    /// </summary>
    PlaygroundDemoResponseDTO Extender(string alias);

    /// <summary>
    /// Returns how many demos were touched.
    /// </summary>
    int DarColorALasDemos();

    /// <summary>
    /// The questionnaire for the demo alias, the same questions that CrearAsync answers or fills
    /// with defaults.
    /// </summary>
    PlaygroundCuestionarioResponseDTO Cuestionario(string alias);

    /// <summary>
    /// Los flujos que ya se corrieron sobre la base desechable, con lo que pasó en cada uno
    /// de los pasos y lo que quedó en la base (P0a-6).
    /// </summary>
    Task<PlaygroundFlujosResponseDTO> FlujosAsync(string alias, CancellationToken ct);

    /// <summary>
    /// The background jobs; ActualizarEstructura, AplicarRelevamiento, CargarDatos, CompletarFotos
    /// and CargarVitrina return a job instead of waiting for the result.
    /// </summary>
    PlaygroundTrabajosResponseDTO Trabajos();

    /// <summary>
    /// La revisión de la demo (P0a-7). Encuentra lo que está mal en la demo y propone cómo
    /// remediarlo. No toca nada.
    /// </summary>
    Task<PlaygroundRevisionDTO> RevisarAsync(string alias, CancellationToken ct);

    /// <summary>
    /// El pulido de la demo (P0a-7). Aplica las acciones que el operador aceptó.
    /// Devuelve el resultado del pulido.
    /// </summary>
    Task<PlaygroundPulidoDTO> PulirAsync(string alias, IReadOnlyCollection<string> acciones, CancellationToken ct);

    /// <summary>
    /// Starts a job for the structure named by cual; usuario and numeroUsuario record who asked.
    /// </summary>
    PlaygroundTrabajoResponseDTO ActualizarEstructura(string cual, string usuario, int numeroUsuario);

    /// <summary>
    /// Returns the structure together with a message, so the caller gets text even when the
    /// structure says little.
    /// </summary>
    Task<(PlaygroundEstructuraDTO? Resultado, string? Error)> AnalizarEstructuraAsync(string cual, CancellationToken ct);

    /// <summary>
    /// Starts a job that applies the survey to the demo alias.
    /// </summary>
    PlaygroundTrabajoResponseDTO AplicarRelevamiento(string alias, string usuario, int numeroUsuario);

    /// <summary>
    /// The spreadsheet arrives as raw bytes next to the request that describes how to load it.
    /// </summary>
    PlaygroundTrabajoResponseDTO CargarDatos(string alias, PlaygroundDatosRequestDTO pedido, byte[] excel, string usuario, int numeroUsuario);

    /// <summary>
    /// Starts a job that completes the photos of the demo alias.
    /// </summary>
    PlaygroundTrabajoResponseDTO CompletarFotos(string alias, string usuario, int numeroUsuario);

    /// <summary>
    /// Access to the demo; tipo selects the kind of access.
    /// </summary>
    Task<PlaygroundAccesoDTO> AccesoAsync(string alias, int tipo);

    /// <summary>
    /// Access for a client of the demo, built around the given portal address.
    /// </summary>
    Task<PlaygroundAccesoClienteDTO> CrearAccesoClienteAsync(string alias, string? nombre, string? urlPortal, CancellationToken ct = default);

    /// <summary>
    /// Returns the aliases of the expired demos it removed.
    /// </summary>
    Task<List<string>> BorrarVencidasAsync(CancellationToken ct);

    /// <summary>
    /// A null alias is accepted, so the switch is not tied to a named demo.
    /// </summary>
    Task<string> CambiarBaseAsync(string? alias, string nuevaBase, CancellationToken ct);

    /// <summary>
    /// Releases the base of the alias; a null alias is accepted as in CambiarBaseAsync.
    /// </summary>
    Task SoltarBaseAsync(string? alias, CancellationToken ct);

    /// <summary>
    /// Reserves the alias, database name and base file before anything is registered, so
    /// RegistrarBaseAsync can record them afterwards.
    /// </summary>
    Task<(string? Alias, string? Archivo, string? Error)> ReservarBaseAsync(
        string nombre, CancellationToken ct);

    /// <summary>
    /// trabajo, rol and creador are optional; the rest describe the base being registered.
    /// </summary>
    Task<PlaygroundDemoDTO> RegistrarBaseAsync(string alias, string nombre,
        string archivo, string tipo, string origen, string? trabajo, string? rol, string? creador,
        CancellationToken ct);

    // ===========================================================
    // Vitrina de demos armadas
    // ===========================================================
    PlaygroundVitrinaResponseDTO Vitrina();
    /// <summary>
    /// Adding a showcase demo runs as a job, not inline.
    /// </summary>
    PlaygroundTrabajoResponseDTO CargarVitrina(PlaygroundVitrinaDemoRequestDTO pedido, string usuario, int numeroUsuario);
    /// <summary>
    /// Null when no showcase entry has that id.
    /// </summary>
    PlaygroundVitrinaResponseDTO? CambiarVitrina(string id, PlaygroundVitrinaDemoRequestDTO pedido);
    /// <summary>
    /// The list of ids sets the new order; null means it could not be applied.
    /// </summary>
    PlaygroundVitrinaResponseDTO? OrdenarVitrina(List<string> ids);
    /// <summary>
    /// Null when there was nothing to remove for that id.
    /// </summary>
    Task<PlaygroundVitrinaResponseDTO?> QuitarVitrinaAsync(string id, CancellationToken ct);
    /// <summary>
    /// Switches the whole showcase on or off and returns it as it now stands.
    /// </summary>
    PlaygroundVitrinaResponseDTO PrenderVitrina(bool prendida);
}
