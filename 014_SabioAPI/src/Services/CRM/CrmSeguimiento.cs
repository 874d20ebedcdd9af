using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Holds the dependencies for following up each agent's pending tickets.
/// </summary>
public sealed class CrmSeguimiento : ServiceErrorBase, ICrmSeguimiento
{
    private readonly IHttpContextAccessor _http;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ICRMTicketsService _tickets;
    private readonly ICrmRecordatoriosService _recordatorios;
    private readonly ICrmServicioConfig _servicio;
    private readonly ICrmMediaStorageService _media;

    // Solo el último tramo de la conversación: lo que el agente necesita para ponerse al día.
    private const int MovimientosPorTicket = 16;
    private const int Tanda = 1000;

    /// <summary>
    /// All dependencies come from dependency injection and are stored as given, with no null
    /// checks.
    /// </summary>
    public CrmSeguimiento(
        IHttpContextAccessor http,
        ISabioDbContextFactory dbFactory,
        ICRMTicketsService tickets,
        ICrmRecordatoriosService recordatorios,
        ICrmServicioConfig servicio,
        ICrmMediaStorageService media)
    {
        _http = http;
        _dbFactory = dbFactory;
        _tickets = tickets;
        _recordatorios = recordatorios;
        _servicio = servicio;
        _media = media;
    }
}
