using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Motor de plantillas de mensaje del CRM (respuestas rapidas). Lee configuracion
/// y plantillas de un tenant (alias) y las interpola/dispara: por ticket
/// (<see cref="DispararAsync"/>) y sin ticket (<see cref="DispararSinTicketAsync"/>).
/// </summary>
public interface ICrmPlantillasService
{
    /// <summary>Configuracion del tenant.</summary>
    Task<CrmPlantillasConfigDTO> ObtenerConfigAsync(string alias);

    /// <summary>Guarda la configuracion del tenant.</summary>
    Task GuardarConfigAsync(string alias, CrmPlantillasConfigDTO config);

    /// <summary>
    /// Plantillas que aplican a un disparador, filtrando por estado y/o tipo de relacion.
    /// </summary>
    Task<List<CrmPlantillaDTO>> ResolverAsync(string alias, string disparador, int? estado = null, int? tiporelacion = null);

    /// <summary>
    /// Si el disparador esta activo y hay una plantilla, la interpola y la envia al ticket.
    /// </summary>
    Task DispararAsync(string alias, string disparador, int ticketNumero, CrmPlantillaContexto contexto, int? estado = null, int? tiporelacion = null, int? cuenta = null, bool soloSugeridas = false);

    /// <summary>
    /// Dispara la plantilla de un contacto antes de que exista ticket, por su conversacion.
    /// </summary>
    Task DispararSinTicketAsync(string alias, string disparador, string chatId, string? conversacionId, string? telefono, CrmPlantillaContexto contexto, CancellationToken ct = default);

    /// <summary>
    /// Interpola las variables de un texto para un contexto dado.
    /// </summary>
    string Renderizar(string texto, CrmPlantillaContexto contexto);

    /// <summary>
    /// True si el momento cae fuera del horario comercial de la configuracion.
    /// </summary>
    bool EstaFueraDeHorario(CrmPlantillasConfigDTO config, DateTime momento);
}
