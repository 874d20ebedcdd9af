using SabioDbContext;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda;

/// <summary>Cómo guardar la agenda: inmediato o diferido, y si lo hace Selrovik.</summary>
public sealed record AgendaGuardarOpciones(bool PorSelrovik = false, int DiferirAvisosSegundos = 0, bool Silencioso = false, bool Deshacer = false);

/// <summary>Quién ocupa un rango (el usuario y en qué horario).</summary>
public sealed record AgendaOcupado(int Usuario, DateTime Desde, DateTime Hasta);

/// <summary>Datos de un seguimiento cerrado.</summary>
/// <param name="Conversacion">Conversación del seguimiento.</param>
public sealed record AgendaSeguimientoCerrado(int Numero, string Titulo, string Conversacion);

/// <summary>
/// La agenda del usuario: sus eventos y recordatorios, sus vínculos y archivos, el calendario
/// que se suscribe afuera y la revisión de lo que vence.
/// </summary>
public interface IAgendaService
{
    Task<AgendaPendientesDTO> PendientesAsync(CancellationToken ct = default);
    Task<AgendaDTO> ObtenerAsync();
    Task<AgendaItemDTO?> ObtenerAsync(int numero);
    Task<AgendaItemDTO> EventoAsync(int numero);
    Task<AgendaRespuestaDTO> GuardarAsync(AgendaGuardarRequestDTO request, AgendaGuardarOpciones opciones = null);
    Task<AgendaRespuestaDTO> AccionAsync(int numero, AgendaAccionRequestDTO request, AgendaGuardarOpciones? opciones = null);
    Task<AgendaRespuestaDTO> EliminarAsync(int numero, AgendaGuardarOpciones opciones = null);
    Task<AgendaRespuestaDTO> ProbarAsync(int numero, CancellationToken ct);
    Task<AgendaRespuestaDTO> VincularAsync(int numero, AgendaVinculoItemDTO vinculo, CancellationToken ct);
    Task<AgendaVinculosDTO> BuscarVinculosAsync(AgendaVinculo tipo, string? texto);
    Task<AgendaRespuestaDTO> DesvincularAsync(int numero, AgendaVinculo tipo, CancellationToken ct);
    Task<AgendaRespuestaDTO> SubirArchivoAsync(int numero, string nombre, Stream contenido, long largo, CancellationToken ct);
    Task<AgendaRespuestaDTO> QuitarArchivoAsync(int numero, string nombre);
    Task<(string ruta, string nombre)?> ArchivoAsync(int numero, string nombre);
    Task<AgendaContactoDTO> EventosDeContactoAsync(string mail, CancellationToken ct = default);
    Task<AgendaContactoDTO> EventosDeVinculoAsync(AgendaVinculo tipo, int id, CancellationToken ct);
    Task<AgendaContactoDTO> EventosDeClienteAsync(int cliente, CancellationToken ct);
    Task<AgendaMailsDTO> BuscarMailsAsync(string texto, int cliente, int vendedor);
    Task<AgendaCalendarioDTO> CalendarioAsync(string urlApi, bool regenerar = false);
    Task<string> IcsAsync(string alias, int usuario, string clave, string urlPortal);
    Task<(List<AgendaOcupado> Ocupados, string AliasEmpresa)> OcupadoAsync(IReadOnlyCollection<int> usuarios, DateTime desde, DateTime hasta);
    Task<List<string>> MisInstruccionesAsync();
    Task<string> GuardarInstruccionesAsync(IReadOnlyList<string> instrucciones);

    /// <summary>Revisa los recordatorios de la empresa y devuelve cuándo conviene la próxima revisión.</summary>
    Task<IReadOnlyList<AgendaSeguimientoCerrado>> CerrarSeguimientosAsync(string alias, int usuario, string buzon, IReadOnlyCollection<string> conversaciones, CancellationToken ct);

    Task<DateTime?> RevisarAsync(string alias, DateTime ahora, CancellationToken ct);
}
