using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.RalbeTia.WhatsAppIA;
using SabioAPI.Services;
using SabioAPI.Services.WhatsApp;
using SabioDbContext;
using System.Collections.Concurrent;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Los teléfonos de los clientes de cada cuenta indexados por teléfono canónico, para
/// no leer ~4.500 filas en cada mensaje. El índice de cada cuenta vale diez minutos, así que
/// un teléfono recién cargado puede tardar en aparecer.</summary>
public sealed class WiaContactos
{
    private const short TipoCliente = 1;
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(10);

    private readonly ISabioDbContextFactory dbFactory;
    private readonly ConcurrentDictionary<string, (Dictionary<string, WiaCliente> Telefonos, DateTime HastaCuando)> _indices;

    public WiaContactos(ISabioDbContextFactory dbFactory)
    {
        this.dbFactory = dbFactory;
        // The dictionary ignores case, but IndiceAsync lower-cases and trims the alias anyway, so
        // keys are stored in one canonical form.
        _indices = new(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<WiaCliente?> BuscarAsync(string alias, string telefono, CancellationToken ct)
    {
        // Numbers shorter than eight digits after canonizing are treated as unidentifiable and
        // never looked up, matching the same cutoff used when building the index.
        var canonico = TelefonoWhatsApp.CanonizarDelCanal(telefono);
        if (canonico.Length < 8)
            return null;

        var indice = await IndiceAsync(alias, ct);
        return indice.TryGetValue(canonico, out var c) ? c : null;
    }

    /// <summary>La ficha de UNA cuenta, para mirarla por código. El código lo manda el chat y
    /// el teléfono del chat puede no estar en la ficha. Pasa por acá y no por
    /// <see cref="BuscarAsync"/>, que se fía de que el teléfono de Meta identifica al cliente.</summary>
    public async Task<WiaCliente?> PorCuentaAsync(string alias, int numint, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        return await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == numint && c.Tipo == TipoCliente)
            .Select(c => new WiaCliente(c.Numint, c.Numero ?? 0, c.Nombre ?? "", c.Catego ?? 0, c.Mail))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Removes only the index for this account; the next BuscarAsync for it reloads from the
    /// database.
    /// </summary>
    public void Invalidar(string alias) => _indices.TryRemove(alias.Trim(), out _);

    /// <summary>El índice de teléfonos de la cuenta: el guardado si sigue vigente, si no se
    /// vuelve a leer. Si la lectura falla se guarda lo que se alcanzó a leer por unos segundos.</summary>
    private async Task<Dictionary<string, WiaCliente>> IndiceAsync(string alias, CancellationToken ct)
    {
        // Trim and lower-case so the same account always maps to one cache key and one database
        // context.
        alias = alias.Trim().ToLowerInvariant();
        // Two concurrent misses for the same alias both read the database; the last write to the
        // cache wins, which is harmless because both hold the same data.
        if (_indices.TryGetValue(alias, out var vigente) && vigente.HastaCuando > DateTime.UtcNow)
            return vigente.Telefonos;

        // Ordinal comparison because keys are canonical digit strings.
        var indice = new Dictionary<string, WiaCliente>(StringComparer.Ordinal);
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var filas = await db.Cuentas.AsNoTracking()
                .Where(x => x.Tipo == TipoCliente && (x.Movil != null || x.Telefo != null))
                .Select(x => new { x.Numint, x.Numero, x.Nombre, x.Catego, x.Mail, x.Movil, x.Telefo })
                .ToListAsync(ct);

            foreach (var fila in filas)
            {
                var cliente = new WiaCliente(fila.Numint, fila.Numero ?? 0, fila.Nombre ?? "", fila.Catego ?? 0, fila.Mail);
                // Both mobile and landline point to the same client; a null number is passed
                // through Canonizar and dropped by the length check.
                foreach (var numero in new[] { fila.Movil, fila.Telefo })
                {
                    var canonico = TelefonoWhatsApp.Canonizar(numero);
                    if (canonico.Length >= 8)
                        indice.TryAdd(canonico, cliente);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "WhatsApp IA: no se pudieron leer los teléfonos de los clientes de {Alias}", alias);
            // A partial or empty index is cached for only 15 seconds, so a failing database is not
            // hit on every message but recovers quickly.
            _indices[alias] = (indice, DateTime.UtcNow.AddSeconds(15));
            return indice;
        }

        _indices[alias] = (indice, DateTime.UtcNow.Add(Vigencia));
        return indice;
    }
}

/// <summary>Lo que el agente lee de una cuenta: sólo lo que alcanza para identificar al
/// cliente y saludarlo.</summary>
public sealed record WiaCliente(int Numint, int Numero, string Nombre, short Catego, string Mail);
