using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    public async Task<AgendaContactoDTO> EventosDeVinculoAsync(AgendaVinculo tipo, int id, CancellationToken ct)
    {
        var respuesta = new AgendaContactoDTO();

        try
        {
            var (alias, usuario) = Contexto();
            if (alias is null)
                return Fallar(respuesta, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            // A missing id or unknown link type yields an empty result, not an error.
            if (id <= 0 || tipo == AgendaVinculo.Desconocido)
                return respuesta;

            // Text searched inside Detall to narrow rows in the database, e.g. tipo 2 and id 15
            // give "T":2,"I":15.
            var marca = $"\"T\":{(int)tipo},\"I\":{id}";
            var u = (short)usuario;
            var desde = Ahora().Date.AddDays(-60);

            using var db = dbFactory.CreateDbContext(alias);
            // Rows owned or assigned to the user; finished ones (Comple at 100 or more) are kept
            // only if they fell due within the last 60 days.
            var filas = await db.Alertas.AsNoTracking().Where(a =>
                (a.Usuari == u || a.Propie == u) &&
                a.Priori == Marca && a.Detall != null &&
                ((a.Comple ?? 0m) < 100m || a.Vencim >= desde) &&
                a.Detall.Contains(marca)).ToListAsync(ct);

            respuesta.Eventos = filas
                .Select(f => (f, p: LeerPayload(f.Detall)))
                .Where(t => t.p is not null && t.p.T == (int)tipo && t.p.I == id)
                .Select(t => ArmarItem(t.f, t.p!))
                .OfType<AgendaItemDTO>()
                .DistinctBy(i => i.Numero) //el mismo evento vuelve a aper en cada corrida del Recordador
                .OrderBy(i => i.Lote > 0 ? i.Lote : i.Numero)
                .ThenByDescending(i => i.FechaHora) //el proximo recordatorio - que habia vencido y se mando
                .Take(20)
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Registrar(ex, "buscar los eventos atados a algo");
            return Fallar(respuesta, CreateGenericError("No se pudieron leer los eventos. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }

        return respuesta;
    }

    private static async Task<List<AlertasModel>> FilasDelLote(AlertasModel fila, SabioDbContext.SabioDbContext db)
    {
        var lote = LeerPayload(fila.Detall)?.Lo ?? 0;
        // Without a batch number the row stands alone.
        if (lote <= 0)
            return new List<AlertasModel>(1) { fila };

        var propie = fila.Propie;
        var marca = $"\"Lo\":{lote}";

        var encontradas = await db.Alertas.Where(a =>
            a.Priori == Marca && a.Propie == propie &&
            a.Numero >= lote && a.Detall != null &&
            a.Detall.Contains(marca)).ToListAsync();

        // Same exact-match check as the search: "Lo":5 would also hit "Lo":50, so only rows whose
        // parsed Lo equals the batch are kept.
        var delLote = encontradas.Where(a => LeerPayload(a.Detall)?.Lo == lote).ToList();
        // The starting row is always returned, even if its own text did not match the search.
        if (delLote.All(a => a.Numero != fila.Numero))
            delLote.Add(fila);

        return delLote;
    }

    public async Task<AgendaRespuestaDTO> Guardar(AgendaGuardarRequestDTO request, AgendaGuardarOpciones opciones)
    {
        if (request is null)
            return Fallar<AgendaRespuestaDTO>(CreateBadRequestError("No mandaron nada para guardar."));

        var respuesta = new AgendaRespuestaDTO();
        var aplazo = opciones.AplazarHoy ? AplazarProximoAviso(request.Unico) : AgendaAplazarEstado.NoPedido;
        // Only a one-off reminder with a past date that was not moved to today counts as past;
        // such entries skip the task-close notice.
        var avisoPasado = request.Tipo == AgendaTipo.Unico && request.Unico?.FechaAviso < Ahora() && aplazo != AgendaAplazarEstado.Aplicado;
        // Runs before the try block, so a failure here is not turned into the generic error
        // response.
        bool? cierreTarea = avisoPasado ? null : await NotificarCierreTarea(request);

        try
        {
            var (alias, usuario) = Contexto();
            if (alias is null)
                return Fallar(respuesta, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            using var db = dbFactory.CreateDbContext(alias);
            var guardar = await ArmarParaGuardar(db, request, respuesta);
            if (guardar is null)
                return respuesta;

            if (avisoPasado)
                respuesta.Mensaje = $"La fecha que pusiste ya quedo atras ({ArA(request.Unico!.FechaAviso)}): lo anote igual, pero no se va a mostrar. Si queres el aviso, poni una que ya no haya pasado.";
            else if (aplazo == AgendaAplazarEstado.YaVencido)
                respuesta.Mensaje = $"Ese aviso de hoy ya habia pasado ({ArA(request.Unico!.FechaAviso)}): no lo puedo mover para antes, asi que quedo anotado y te lo voy mostrando cada {EtiquetaIntervalo(opciones.IntervaloBarridoMinutos)}.";
            else if (respuesta.Mensaje is null)
                respuesta.Mensaje = aplazo == AgendaAplazarEstado.NoHabia
                    ? "No encontre ningun aviso pendiente de hoy para mover; quedo anotado igual y te lo voy mostrando cada " + EtiquetaIntervalo(opciones.IntervaloBarridoMinutos) + "."
                    : request.Tipo switch
                    {
                        AgendaTipo.Repetir when guardar.Anotados.Count == 1 => "Listo, anote ese off-day; no trata de guardar de uno en uno las fechas que le falten.",
                        AgendaTipo.Repetir => $"Listo, anote los {guardar.Anotados.Count} off-days.",
                        _ => $"Listo, anote '{request.Detalle!.Trim()}'; te lo voy mostrando cada {EtiquetaIntervalo(opciones.IntervaloBarridoMinutos)}."
                    };

            if (cierreTarea is not null)
                await IdentificarCierre(respuesta, cierreTarea.Value, request.TareaId);
            await ImpactarTarea(db, request, respuesta);
            RevisarRuta(respuesta, request, escriba: true,
                alcanzaAhora: request.Tipo == AgendaTipo.Unico && request.Unico?.FechaAviso <= Ahora());

            await ArmarPlan(respuesta, opciones);
        }
        catch (Exception ex)
        {
            Registrar(ex, "anotar un evento en la agenda");
            return Fallar<AgendaRespuestaDTO>(CreateGenericError("No pude anotar eso ahora mismo. Si vuelve a pasar, avisale al administrador.", ex));
        }

        // The entry is saved at this point; a missing agenda review only marks the response as not
        // ok.
        if (respuesta.Agenda is null)
        {
            respuesta.Mensaje = "Anote el evento, pero no pude volver a mirar la agenda ahora mismo.";
            respuesta.Ok = false;
        }

        return respuesta;
    }
}
