/*
 * Turns behaviour keys on or off for a set of comprobante codes in one database alias. It reads
 * each code's stored Compor text, decodes which keys are active, and queues only the real changes
 * as proposals in a draft session. It then applies the whole session at once. A null result means
 * a failure already added to r.Fallas; an empty list means nothing needed changing.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    /// <summary>Enciende por sobre lo puesto, sin confundir el prendido con el apagado.</summary>
    private async Task<List<string>> PlanificarComportamientosAsync(string alias, IEnumerable<string> codigos, IReadOnlyCollection<string> prender, IReadOnlyCollection<string> apagar, string? operador, Resultado r, CancellationToken ct, string que)
    {
        // Codes are trimmed, upper-cased and deduplicated, so " ab" and "AB" count once; blank
        // codes are dropped.
        var lista = codigos.Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (lista.Count == 0)
            return new List<string>();
        await using var db = dbFactory.CreateDbContext(alias);
        // Keys are normalized the same way as lista so that TryGetValue below matches.
        var compor = (await db.Comprobantes.AsNoTracking().Where(c => lista.Contains(c.Codigo!)).Select(c => new { c.Codigo, c.Compor }).ToListAsync(ct)).ToDictionary(c => c.Codigo!.Trim().ToUpperInvariant(), c => c.Compor, StringComparer.OrdinalIgnoreCase);
        var sesion = new ComprobanteWriteSesion(SesionBorrador, TurnoPropuesta, operador);
        this.comprobantes.LimpiarBorrador(alias, sesion);
        var planificados = new List<string>();
        foreach (var codigo in lista)
        {
            // Codes without a stored row are skipped without being reported.
            if (!compor.TryGetValue(codigo, out var texto))
                continue;
            var puestas = QuataTia.Tools.ComportamientoCatalog.Decodificar(texto).Where(l => l.Activo).Select(l => l.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: active {A}, prender {A,B}, apagar {A,C} gives pr [B] and ap [A].
            var pr = prender.Where(k => !puestas.Contains(k)).ToList();
            var ap = apagar.Where(puestas.Contains).ToList();
            if (pr.Count + ap.Count == 0)
                continue;
            var res = await this.comprobantes.ProponerComportamientosAsync(alias, new ComprobanteComportamientosRequestDTO { Codigo = codigo, Prender = pr.ToDictionary(k => k, _ => "SI", StringComparer.OrdinalIgnoreCase), Apagar = ap }, sesion, ct);
            // The first failed proposal ends the loop and returns null before anything is applied.
            if (!res.Ok) { r.Fallas.Add($"{que}: {codigo}: {res.Mensaje}"); return null; }
            planificados.Add(codigo);
        }
        if (planificados.Count == 0)
            return planificados;
        // The same session is applied with its TurnId switched to TurnoAplicar.
        var aplica = await this.comprobantes.AplicarAsync(alias, sesion with { TurnId = TurnoAplicar }, ct);
        // A message recognized by NadaPendiente counts as success.
        if (aplica.Ok || NadaPendiente(aplica.Mensaje))
            return planificados;
        r.Fallas.Add(que + ": " + aplica.Mensaje);
        return null;
    }

    /// <summary>
    /// Passes the same arguments through, with que and operador in a different order.
    /// </summary>
    private Task<List<string>> ComportamientosAsync(string alias, IEnumerable<string> codigos, IReadOnlyCollection<string> prender, IReadOnlyCollection<string> apagar, string que, string? operador, Resultado r, CancellationToken ct)
        => PlanificarComportamientosAsync(alias, codigos, prender, apagar, operador, r, ct, que);
}
