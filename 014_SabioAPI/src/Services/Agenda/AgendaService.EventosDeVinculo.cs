/*
 * Finds the current user's agenda events linked to one entity, given as a link type and id, and
 * collects the alert rows that share a batch with a given row. Both lookups first narrow rows in
 * the database with a substring match on the serialized detail text. They then parse each payload
 * in memory to confirm the exact value.
 */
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
            if (id <= 0 || tipo == AgendaVinculo.Ninguno)
                return respuesta;

            // For example, type 2 and id 15 give "T":2,"I":15, which also matches "I":150. That is
            // why the parsed links are checked again below.
            var marca = $"\"T\":{(int)tipo},\"I\":{id}";
            var u = (short)usuario;
            // Rows at 100% completion drop out once they are more than 60 days past due.
            // Incomplete rows are kept whatever their date.
            var desde = Ahora().Date.AddDays(-60);

            using var db = dbFactory.CreateDbContext(alias);
            var filas = await db.Alertas.AsNoTracking().Where(a =>
                (a.Usuari == u || a.Propie == u) &&
                a.Priori == Marca && a.Detall != null &&
                ((a.Comple ?? 0m) < 100m || a.Vencim >= desde) &&
                a.Detall.Contains(marca)).ToListAsync(ct);

            // Rows that do not parse or map are dropped. Events of the same batch sort together
            // under the batch number, and at most 20 are returned.
            respuesta.Eventos = filas
                .Select(f => (f, p: LeerPayload(f.Detall)))
                .Where(t => t.p?.V?.Any(v => v.T == (int)tipo && v.I == id) == true)
                .Select(t => Mapear(t.f, usuario, alias))
                .OfType<AgendaItemDTO>()
                .DistinctBy(i => i.Numero) //el mismo evento vuelve a aper en cada corrida del Recordador
                .OrderBy(i => i.Lote > 0 ? i.Lote : i.Numero)
                .ThenByDescending(i => i.FechaHora) //el proximo recordatorio - que habia vencido y se mando
                .Take(20)
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A cancellation the caller asked for is not caught here and propagates.
            Registrar(ex, "buscar los eventos atados a algo");
            return Fallar(respuesta, CreateGenericError("No se pudieron leer los eventos. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }

        return respuesta;
    }

    private static async Task<List<AlertasModel>> FilasDelLote(AlertasModel fila, SabioDbContext.SabioDbContext db)
    {
        // A row without a batch is returned alone.
        var lote = LeerPayload(fila.Detall)?.Lo ?? 0;
        if (lote <= 0)
            return new List<AlertasModel>(1) { fila };

        var propie = fila.Propie;
        var marca = $"\"Lo\":{lote}";

        var encontradas = await db.Alertas.Where(a =>
            a.Priori == Marca && a.Propie == propie &&
            a.Numero >= lote && a.Detall != null &&
            a.Detall.Contains(marca)).ToListAsync();

        // "Lo":4 would also match "Lo":45, so the parsed batch number must be equal.
        var delLote = encontradas.Where(a => LeerPayload(a.Detall)?.Lo == lote).ToList();
        // The starting row is always part of the result, even if the query missed it.
        if (delLote.All(a => a.Numero != fila.Numero))
            delLote.Add(fila);

        return delLote;
    }

    private static Task<List<AlertasModel>> FilasDelLoteAsync(SabioDbContext.SabioDbContext db, AlertasModel fila) => FilasDelLote(fila, db);
}
