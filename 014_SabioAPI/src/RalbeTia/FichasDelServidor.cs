using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Docs;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using SabioDbContext;

namespace SabioAPI.RalbeTia;

/// <summary>
/// La ficha de cada cliente nace en SU base, pero Sabio entero mira un solo
/// disco: al arrancar, cada
/// empresa dada de alta indica su CUIT, y aquí se junta la ficha propia de
/// cada una en features/agents/.
///
/// CUIT y no alias, a propósito: la contabilidad se arma cruzando archivos
/// por CUIT a lo largo de toda la historia, y ése no lo cambia nadie — ni
/// Sabio. El alias sí se puede renombrar; si la ficha se pegara al
/// alias, renombrar dejaría a Sabio ciego y su recuerdo de ese cliente
/// quedaría colgado de un nombre muerto. Por eso la ficha se busca por el
/// CUIT que la empresa tiene declarado, no por cómo se llama hoy. El alias
/// sigue importando: es el nombre en el que el usuario escribe y el nombre
/// de la base; lo único que no es es el lazo con el recuerdo.
/// </summary>
public sealed class FichasDelServidor(
    IConfiguracionEmpresasService empresas,
    ISabioDbContextFactory dbFactory,
    IConfiguration configuracion,
    IOptions<RalbeTiaOptions> options) : BackgroundService
{
    // La ficha hallada por CUIT, indexada por el alias de la empresa.
    private volatile Dictionary<string, DocFile> _porCuit = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for a blank alias. A team file found by alias always wins over the one matched
    /// by tax ID, so renaming or adding a team file takes effect without waiting for the next
    /// startup pass.
    /// </summary>
    public DocFile? Resolver(string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return null;
        // La del equipo gana y se busca al vuelo; el respaldo es la ficha
        // hallada por CUIT, mientras el archivo siga en el disco.
        var propia = ClientFichaResolver.Resolve(alias, AppContext.BaseDirectory);
        if (propia is not null) return propia;
        // The cached match is dropped once its file is gone from disk, so a deleted profile is
        // never handed out from memory.
        return _porCuit.TryGetValue(alias.Trim(), out var ficha) && File.Exists(ficha.FullPath)
            ? ficha
            : null;
    }

    /// <summary>
    /// Retries up to 12 times, 10 minutes apart (about two hours in all), stopping early as soon as
    /// one pass reaches every database. Cancellation during the wait ends the service quietly.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        const int MaxIntentos = 12;
        var espera = TimeSpan.FromMinutes(10);

        for (int intento = 1; intento <= MaxIntentos; intento++)
        {
            // A true result means every database answered, or there was nothing to do, so no
            // further pass is needed.
            if (await IntentarAsync(stoppingToken)) return;
            try { await Task.Delay(espera, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
        // Reaching this point means no pass was complete, so stale profiles stay on disk.
        MyLogger.logger.Warning(
            "Fichas de clientes: una base no contestó en dos horas; no se borró ninguna ficha ajena del disco.");
    }

    /// <summary>
    /// Una vuelta. Devuelve si atajó TODAS las bases — y con la ficha puesta—,
    /// que es la condición para recién entonces mirar qué sobra en el disco.
    /// </summary>
    private async Task<bool> IntentarAsync(CancellationToken ct)
    {
        var raiz = AppContext.BaseDirectory;
        var todas = ClientFichaResolver.ResolveAll(raiz);

        // Las empresas de PRUEBA no entran: su ficha no la escribe el banco
        // (nadie la atiende) y haría que el bibliotecario siguiera
        // consultándola para siempre.
        var configuradas = empresas.ListarTodas()
            .Where(e => !BasesDemo.EsDemo(e.Database))
            .ToList();
        // With no files or no non-demo companies there is nothing to match or delete, and this
        // counts as done.
        if (todas.Count == 0 || configuradas.Count == 0) return true;

        var propias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var porCuit = new Dictionary<string, DocFile>(StringComparer.OrdinalIgnoreCase);
        bool completo = true;

        foreach (var empresa in configuradas)
        {
            // La ficha del equipo gana —más detalle, a mano—, y no hay
            // nada que leer de la base.
            var delEquipo = ClientFichaResolver.Resolve(empresa.Alias, raiz);
            // A team file needs no database read, but it must still be marked as owned so the
            // cleanup below keeps it.
            if (delEquipo is not null)
            {
                propias.Add(delEquipo.FullPath);
                continue;
            }

            string? cuit;
            try
            {
                await using var db = dbFactory.CreateDbContext(empresa.Alias);
                // Lowest Numero row first, so the same tax ID is picked on every pass. A null tax
                // ID still goes to ResolvePorCuit below.
                cuit = await db.Empresas.AsNoTracking()
                    .OrderBy(e => e.Numero)
                    .Select(e => e.Cuit)
                    .FirstOrDefaultAsync(ct);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // No la averiguamos (la base cayó, no había red). La ficha
                // de esa empresa puede existir igual; no hay que borrar nada.
                completo = false;
                // Any database error except cancellation makes the pass incomplete. Cancellation
                // propagates and stops the service.
                continue;
            }
            var ficha = ClientFichaResolver.ResolvePorCuit(cuit, raiz);
            if (ficha is not null)
            {
                propias.Add(ficha.FullPath);
                // Keyed by trimmed alias to match the lookup in Resolver.
                porCuit[empresa.Alias.Trim()] = ficha;
            }
        }

        // Swapped as a whole new dictionary, so Resolver never sees a half-built map. An
        // incomplete pass still publishes what it found.
        _porCuit = porCuit;

        // En ningún caso se borra en el equipo Sabio ni ante una lectura
        // incompleta: el problema será de la base, no de la ficha.
        var equipo = options.Value.ModoEquipoSabio
            && configuradas.Any(e => EmpresasConsultaCruzada.Permite(configuracion, e.Alias));
        // In team mode the method returns true here without deleting, so the retries end. An
        // incomplete read returns false and triggers another try.
        if (equipo || !completo) return completo;

        // Son fichas de clientes viejos —o de una empresa posada en otro
        // alias—: nada las reclama y ninguna es del equipo. Al disco.
        foreach (var sobrante in todas.Where(f => !propias.Contains(f.FullPath)))
        {
            // One file that cannot be deleted is logged and skipped; it does not fail the pass.
            try { File.Delete(sobrante.FullPath); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                MyLogger.logger.Warning(error,
                    "Fichas de clientes: no se pudo borrar {Ficha} del disco.", sobrante.LogicalPath);
            }
        }
        return true;
    }
}
