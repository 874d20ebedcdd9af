using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using SabioAPI.SabioIA.Services;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Brazo que le avisa a Meta, por la API de conversiones de Zernio, lo que pasa con
/// un lead que vino de un anuncio de WhatsApp, para que la campaña aprenda a atraer gente que
/// califica y compra. Manda dos eventos: "QualifiedLead" cuando el lead llega a calificado
/// (o directo a compró), y "Purchase" cuando llega a compró. Cada uno va una sola vez por
/// ticket, y figura en la relación (metalead / metacompra).
/// </summary>
public sealed class CrmMetaConversiones : ICrmMetaConversiones
{
    private readonly IServiceScopeFactory fabricaScopes;

    private const string EventoLead = "QualifiedLead";
    private const string EventoCompra = "Purchase";

    public CrmMetaConversiones(IServiceScopeFactory scopes)
    {
        fabricaScopes = scopes;
    }

    /// <summary>Pasa el ticket: si su anuncio es de WhatsApp, le manda a Meta lo que corresponda.</summary>
    public void AlCambiarEtapa(string alias, int ticket) =>
        Aparte(alias, _ => Task.FromResult<IReadOnlyList<int>>([ticket]));

    /// <summary>Llegó la prueba de que el cliente pasó al chat: revisa los tickets de los clics de esa conversación.</summary>
    public void AlCompletarClic(string alias, string conversacion) =>
        Aparte(alias, async db =>
        {
            // This is left as an IQueryable, so it goes into the next query as a subquery instead
            // of running on its own.
            var clics = db.Crm_Clics_Anuncios.AsNoTracking()
                .Where(c => c.Conversacion == conversacion)
                .Select(c => (int?)c.Numero);

            return await db.Crm_Relaciones.AsNoTracking()
                .Where(r => clics.Contains(r.Clicanuncio))
                .Select(r => r.Numero)
                .ToListAsync();
        });

    /// <summary>
    /// Corre en segundo plano, con su propia conexión a la base, para no hacer esperar a quien mueve la etapa.
    /// </summary>
    private void Aparte(string alias, Func<SabioDbContext.SabioDbContext, Task<IReadOnlyList<int>>> cuales)
    {
        // Nothing awaits this task. An exception that gets out of it is only logged here, and the
        // stage change does not see it.
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = fabricaScopes.CreateScope();
                var sp = scope.ServiceProvider;
                var fabrica = sp.GetRequiredService<ISabioDbContextFactory>();

                // The context is created per alias inside its own scope, so this run never shares
                // the caller's context, which may already be disposed.
                await using var db = fabrica.CreateDbContext(alias);
                var (emite, codigoPrueba) = await LeerParametrosAsync(db);
                if (!emite) return;

                // Tickets are handled one after another on the same context. A ticket that fails
                // stops the ones after it in this pass.
                foreach (var ticket in await cuales(db))
                    await AvisarAsync(sp, db, alias, ticket, codigoPrueba);
            }
            catch (Exception e)
            {
                Comunes.MyLogger.logger.Error(e, "[CRM-Meta] No se pudo avisar a Meta lo de los anuncios ({Alias})", alias);
            }
        });
    }

    /// <summary>
    /// Con el ticket bloqueado: si el anuncio es de WhatsApp y el clic sigue dentro de la ventana de Meta, manda lo
    /// que corresponde según la etapa y que todavía no se mandó, y marca lo que Meta tomó.
    /// </summary>
    private static async Task AvisarAsync(IServiceProvider sp, SabioDbContext.SabioDbContext db, string alias, int ticket, string? codigoPrueba)
    {
        // The per-ticket lock keeps two background runs for the same ticket from both seeing
        // Metalead or Metacompra as null and sending the same event twice. The key joins alias and
        // ticket because ticket numbers repeat across aliases.
        using var bloqueo = await Candados.TomarAsync($"{alias}|{ticket}");

        var r = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Numero == ticket)
            .Select(r => new { r.Tiporelacion, r.Estado, r.Importe, r.Clicanuncio, r.Metalead, r.Metacompra })
            .FirstOrDefaultAsync();

        if (r?.Clicanuncio is not int numeroClic) return;

        var (ganado, etapas) = await sp.GetRequiredService<ICrmEmbudoService>().EtapasAsync(alias);
        var estado = CrmAnunciosEtapas.Estado(ganado, etapas, r.Tiporelacion, r.Estado);

        // The pattern "is A or B" binds tighter than &&, so this reads as Metalead == null &&
        // (estado is "calificado" or "compro"). A lead that jumps straight to "compro" still gets
        // its QualifiedLead first.
        var mandarLead = r.Metalead == null && estado is "calificado" or "compro";
        var mandarCompra = r.Metacompra == null && estado == "compro";
        if (!mandarLead && !mandarCompra) return;

        var clic = await db.Crm_Clics_Anuncios.AsNoTracking()
            .Where(c => c.Numero == numeroClic)
            .Select(c => new { c.Canal, c.Conversacion })
            .FirstOrDefaultAsync();

        if (clic?.Conversacion is not string conversacion || !string.Equals(clic.Canal, "whatsapp", StringComparison.OrdinalIgnoreCase)) return;

        // The window counts from the earliest click of the conversation that carries a Ctwaclid,
        // not from the ticket's own click. Only conversations that came in from a WhatsApp ad have
        // one, so with none of them nothing is sent.
        var visto = await db.Crm_Clics_Anuncios.AsNoTracking()
            .Where(c => c.Conversacion == conversacion && c.Ctwaclid != null)
            .OrderBy(c => c.Fecha)
            .Select(c => (DateTime?)c.Fecha)
            .FirstOrDefaultAsync();

        // With a 7-day window, a click seen on the 1st still counts on the 8th at the same hour,
        // and from then on it no longer does.
        if (visto is not DateTime desde || DateTime.Now - desde > VentanaMeta) return;

        var zernio = sp.GetRequiredService<IZernioApiClient>().ParaAlias(alias);
        // Two tickets can both miss the cache and ask for the dataset at the same moment. TryAdd
        // tolerates the duplicate.
        if (!ConDataset.ContainsKey(alias))
        {
            var (listo, error) = await zernio.AsegurarDatasetAsync();
            if (!listo)
            {
                Comunes.MyLogger.logger.Warning("[CRM-Meta] {Alias}: no hay conjunto de datos de Meta para el WhatsApp ({Error}); el ticket #{Ticket} no se avisó",
                    alias, error, ticket);
                return;
            }
            ConDataset.TryAdd(alias, 0);
        }

        // Both events share one moment, so a lead and a purchase sent in the same pass carry the
        // same time.
        var momento = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The mark is written only when Meta took the event. On a failure the column stays null,
        // so the next stage change or click retries it.
        if (mandarLead && await MandarAsync(zernio, alias, ticket, numeroClic, clic.Conversacion, EventoLead, null, momento, codigoPrueba))
            await db.Crm_Relaciones.Where(r => r.Numero == ticket)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Metalead, DateTime.Now), default);

        if (mandarCompra && await MandarAsync(zernio, alias, ticket, numeroClic, clic.Conversacion, EventoCompra, r.Importe, momento, codigoPrueba))
            await db.Crm_Relaciones.Where(r => r.Numero == ticket)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Metacompra, DateTime.Now), default);
    }

    private static async Task<bool> MandarAsync(IZernioApiClient zernio, string alias, int ticket, int clic, string conversacion,
        string evento, decimal? valor, long momento, string? codigoPrueba)
    {
        // Uno por ticket y evento: reintentar no lo repite.
        var id = $"{alias}-t{ticket}-c{clic}-{evento}".ToLowerInvariant();

        var (ok, error) = await zernio.EnviarConversionAsync(conversacion, evento, id, valor, "ARS", momento, codigoPrueba);
        if (!ok)
            Comunes.MyLogger.logger.Warning("[CRM-Meta] {Alias}: Meta no tomó el {Evento} del ticket #{Ticket}: {Error}",
                alias, evento, ticket, error);

        return ok;
    }

    private static async Task<(bool, string?)> LeerParametrosAsync(SabioDbContext.SabioDbContext db)
    {
        var valores = await CrmParametros.LeerAsync(db);

        // A missing "AvisarMeta" parameter counts as false, so nothing is sent.
        var emite = valores.TryGetValue("AvisarMeta", out var aviso) && ParameParser.EsVerdadero(aviso);
        var codigoPrueba = valores.TryGetValue("CodigoPruebaMeta", out var codigo) ? codigo : null;

        return (emite, codigoPrueba);
    }

    /// <summary>Antigüedad máxima del clic para avisarle a Meta.</summary>
    private static readonly TimeSpan VentanaMeta = TimeSpan.FromDays(7);

    private static readonly CandadoPorClave Candados = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Alias que ya tienen listo el conjunto de datos de Meta, para no pedirlo en cada aviso. Si falla no se
    /// anota, y se vuelve a intentar con el próximo ticket.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ConDataset = new(StringComparer.OrdinalIgnoreCase);
}
