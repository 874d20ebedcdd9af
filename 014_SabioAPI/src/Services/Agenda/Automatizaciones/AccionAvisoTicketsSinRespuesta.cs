using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Avisa qué tickets abiertos llevan sin respuesta más tiempo del que se decida.
///
/// "Sin respuesta" no es "sin mirar": alcanza con que el último mensaje sea del contacto.
/// </summary>
public sealed class AccionAvisoTicketsSinRespuesta : AccionAvisoListado
{
    private readonly ICrmServicioConfig servicio;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;

    /// <summary>Si la plantilla no trae horizonte, se avisa de los de más de cuatro horas.</summary>
    private const int HorasPorDefecto = 4;

    public AccionAvisoTicketsSinRespuesta(ISabioDbContextFactory dbFactory, ICrmServicioConfig servicio,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
        : base(dbFactory)
    {
        this.servicio = servicio;
        this.configuration = configuration;
    }

    public override string Plantilla => "CRMSINRESP";
    protected override string Nombre => "Tickets del CRM sin respuesta";
    protected override string Descripcion => "Te avisa qué tickets abiertos esperan respuesta hace más de unas horas: lo que se está quedando sin atender en la mesa de ayuda.";
    protected override string Icono => "headphones";
    protected override string[] Formularios => ["CrmChat", "CrmDashBoard"];
    protected override string NombrePantallas => "el CRM";
    protected override string EtiquetaHorizonte => "Sin respuesta hace más de (horas)";
    protected override string Detalle(AutomatizacionConfigDTO config) => $"Tickets abiertos cuyo último mensaje es del contacto hace más de {Horas(config)} h";

    protected override Task<string?> NoAplicaEnEmpresaAsync(string alias)
        => Task.FromResult(CrmWhatsAppCanal.Canales?.UsaCrm(alias) == false ? "La empresa no usa el CRM." : null);

    /// <summary>
    /// A zero or negative horizon falls back to HorasPorDefecto, so the threshold is always at
    /// least one hour.
    /// </summary>
    private static int Horas(AutomatizacionConfigDTO config) => config.Horizonte > 0 ? config.Horizonte : HorasPorDefecto;

    protected override async Task<AvisoListado> ConsultarAsync(string alias, AutomatizacionConfigDTO config,
        DateTime hoy, CancellationToken ct)
    {
        int horas = Horas(config);
        var reglas = servicio.Leer(alias);

        using var db = Db(alias);
        var estados = await db.Crm_Estados.AsNoTracking()
            .Select(e => new { e.Numero, e.Nombre })
            .ToListAsync(ct);
        // Which states count as closed is decided by the company's CRM rules, by number and name,
        // not by a fixed list; only the closed numbers travel into the SQL filter.
        var cerrados = estados.Where(e => reglas.EsCierre(e.Numero, e.Nombre))
            .Select(e => e.Numero).ToList();

        // La condición va en la consulta: en un soporte grande los abiertos son miles.
        // El agente del canal (Settings:SabioIA:WhatsApp:AgenteIAId, 1111 si falta) es el que firma
        // los mensajes que entran del contacto.
        var agenteCanal = int.TryParse(configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out var id) && id > 0 ? id : 1111;
        // Tickets whose last customer message is at or before this instant qualify; with horas = 4
        // at 15:00, a message from 11:00 counts and one from 11:01 does not.
        var corte = DateTime.Now.AddHours(-horas);
        var ahora = DateTime.Now;

        // Agent and account names are fetched as subqueries in the same round trip; ordering by
        // waiting time happens in memory after the fetch, oldest first.
        // The last message is the ticket's latest non-internal movement; it is the contact's when
        // the channel agent signs it.
        var tickets = (await db.Crm_Relaciones.AsNoTracking()
            .Where(t => !cerrados.Contains(t.Estado))
            .Select(t => new
            {
                t,
                Ultimo = db.Crm_Mov_Relaciones.Where(m => m.Relacion == t.Numero && m.Interno != 1 && m.Fechahora != null)
                    .OrderByDescending(m => m.Fechahora).ThenByDescending(m => m.Numero).FirstOrDefault()
            })
            .Where(x => x.Ultimo != null && x.Ultimo.Fechahora <= corte && x.Ultimo.Agente == agenteCanal)
            .Select(x => new
            {
                x.t.Numero, x.t.Titulo, x.t.Prioridad, x.t.Agente,
                AgenteNombre = db.Crm_Agentes.Where(pc => pc.Numero == x.t.Agente).Select(pc => pc.Nombre).FirstOrDefault(),
                Cliente = db.Cuentas.Where(c => c.Numint == x.t.Cuenta).Select(c => c.Nombre).FirstOrDefault(),
                Desde = x.Ultimo!.Fechahora
            })
            .ToListAsync(ct))
            .OrderBy(x => x.Desde)
            .ToList();

        var columnas = new List<AvisoColumna>
        {
            new("Ticket", AvisoTipoColumna.Numero),
            new("Cliente", AvisoTipoColumna.Texto),
            new("Agente", AvisoTipoColumna.Texto),
            new("Prioridad", AvisoTipoColumna.Texto),
            new("Sin respuesta (h)", AvisoTipoColumna.Numero),
            new("Asunto", AvisoTipoColumna.Texto),
        };
        // Tickets held by the channel agent are shown as unassigned; missing names become empty
        // strings so the row never carries null text.
        var filas = tickets.Select(x => new object[]
        {
            x.Numero, (x.Cliente ?? "").Trim(), x.Agente == agenteCanal ? "sin asignar" : (x.AgenteNombre ?? "").Trim(),
            reglas.Prioridad(x.Prioridad).Nombre, (int)(ahora - x.Desde!.Value).TotalHours, (x.Titulo ?? "").Trim(),
        }).ToList();

        // Three wordings so that zero and one read naturally instead of "1 tickets".
        string resumen = tickets.Count == 0
            ? $"Ningún ticket abierto lleva más de {horas} h sin respuesta"
            : tickets.Count == 1 ? $"1 ticket abierto lleva más de {horas} h sin respuesta"
            : $"{tickets.Count} tickets abiertos llevan más de {horas} h sin respuesta";
        return new AvisoListado(columnas, filas, resumen);
    }
}
