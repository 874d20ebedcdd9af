using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>Implementa <see cref="IMaestrosIAService"/>.</summary>
public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    /// <summary>
    /// Resuelve una PISTA a una ficha del maestro: el número de cuenta (o su nro. interno) si tira a número; el CUIT si tira a CUIT; el nombre —
    /// como venga— en cualquier otro caso. Si pega en varios, devuelve las candidatas y avisa. <c>error</c> también si no se puede mirar el maestro
    /// (sin permiso de ver clientes).
    /// </summary>
    public async Task<(CuentaRadiografiaDTO? cuenta, string? error, List<string> candidatas)> CuentaPorPistaAsync(
        string? alias, string? pista, int? numInt, CancellationToken ct, bool? deudor = null, bool operadorSupervisor = false)
    {
        if (!await PuedeVerCuentasAsync(alias, operadorSupervisor))
            return (null, SinLectura(PermisoVerClientes, "el maestro de cuentas"), new List<string>());

        var t = (pista ?? string.Empty).Trim();

        // El número interno va aparte: "#41" es el número interno, no la cuenta 41. Se resuelve a una sola cuenta sin ambigüedad.
        if (numInt is > 0
            || (t.StartsWith('#') && int.TryParse(t[1..].Trim(), out var n) && n > 0 && (numInt = n) == n))
        {
            var (cuenta, error) = await FichaPorNumIntAsync(alias, numInt!.Value, ct, operadorSupervisor);
            return (cuenta, error, new List<string>());
        }

        // A blank hint is rejected only after the "#" check, so an explicit numInt still works
        // with an empty pista.
        if (t.Length == 0) return (null, "Falta la pista: un nombre, un CUIT, un correo o un número.", new());

        await using var db = _db.CreateDbContext(alias);
        IQueryable<CuentasModel> q = db.Cuentas.AsNoTracking();
        // A null deudor leaves the filter off. Otherwise the account's Tipo must have, or must
        // lack, a Tipocuenta row with Esdeud set.
        if (deudor is { } d)
            q = d
                ? q.Where(c => db.Tipocuenta.Any(x => x.Numero == c.Tipo && x.Esdeud == true))
                : q.Where(c => !db.Tipocuenta.Any(x => x.Numero == c.Tipo && x.Esdeud == true));

        string? nota = null;        // si lo que se comparó no fue la pista tal cual, se avisa (un typo no rebota en vacío)
        List<CuentaRadiografiaDTO> filas;
        // A purely numeric hint can be an internal number, an account number or a whole CUIT at
        // the same time, so all three are matched in one query.
        if (int.TryParse(t, out var numero))
        {
            // Número interno, número de cuenta o CUIT tal cual.
            filas = await FichasAsync(db, q.Where(c => c.Numint == numero || c.Numero == numero || c.Cuit == t), 25, ct);

            if (filas.Count == 1)
            {
                // Otras cuentas cuyo CUIT contiene el número: quizá pidieron un CUIT incompleto.
                var otras = await q.CountAsync(c => c.Numint != filas[0].NumInt && c.Cuit != null && c.Cuit.Contains(t), ct);
                if (filas[0].NumInt != numero)
                    filas[0].Avisos.Add(filas[0].Cuit?.Trim() == t
                        ? $"Calzó por el CUIT {t}; su nro. interno es #{filas[0].NumInt}."
                        : $"Calzó por el número de cuenta {numero}; su nro. interno es #{filas[0].NumInt}.");
                if (otras > 0)
                    filas[0].Avisos.Add($"Hay {otras} cuenta(s) más cuyo CUIT contiene «{t}»: si buscabas un CUIT, pasalo entero.");
                return (filas[0], null, new());
            }
            if (filas.Count > 1)
                return (null, $"Hay {filas.Count} cuentas con el número {numero}. {SiHayVarias}", filas.Take(TopeParecidos).Select(Candidata).ToList());

            // No exact match on any of the three fields, so the digits are retried as part of a
            // CUIT. This result falls through to the shared empty, single and multiple checks
            // below.
            filas = await FichasAsync(db, q.Where(c => c.Cuit != null && c.Cuit.Contains(t)), 25, ct);
        }
        else
        {
            // Nombre, denominación, correo o parte del CUIT, sin distinguir mayúsculas.
            var mayus = t.ToUpperInvariant();
            filas = await FichasAsync(db, q.Where(c =>
                (c.Nombre != null && c.Nombre.ToUpper().Contains(mayus)) ||
                (c.Denomi != null && c.Denomi.ToUpper().Contains(mayus)) ||
                (c.Mail != null && c.Mail.ToUpper().Contains(mayus)) ||
                (c.Cuit != null && c.Cuit.Contains(t))), 25, ct);
            if (filas.Count == 0 && !t.Contains('@'))
            {
                // Todavía nada: por parecido (otro sufijo, una letra de más o cómo suena). Un correo no se busca así.
                var (ids, parecidos) = await CuentasPorNombre.BuscarAsync(q, t, TopeBusqueda, ct: ct);
                if (ids.Count > 0)
                {
                    // The Where returns rows in database order; reordering by position in ids
                    // keeps the ranking that BuscarAsync returned.
                    filas = (await FichasAsync(db, q.Where(c => ids.Contains(c.Numint)), 25, ct)).OrderBy(f => ids.IndexOf(f.NumInt)).ToList();
                    if (parecidos) nota = $"No hay «{t}» tal cual; por parecido (otro sufijo, una letra o cómo suena) aparece{(filas.Count == 1 ? "" : "n")} {filas.Count}.";
                }
            }
        }

        if (filas.Count == 0) return (null, $"No encontré ninguna cuenta con «{t}».", new());
        // A similarity match is returned as candidates even when only one row came back, so
        // nothing is written on an unconfirmed guess.
        if (nota is not null)
        {
            // Lo hallado por parecido no se da por bueno: se devuelven las candidatas marcadas.
            return (null, $"{nota} Si es claramente la que pidieron y sólo vas a leer, volvé a llamar con su `numint` y nombrala como figura. Para grabar sobre ella, devolvé la candidata para que Selrovik la confirme con `elegir`.",
                filas.Take(TopeParecidos).Select(f => $"{Candidata(f)} — parecido").ToList());
        }
        if (filas.Count == 1) return (filas[0], null, new());

        // Más de una: el cliente decide cuál, o repregunta.
        var candidatas = filas.Take(TopeParecidos).Select(Candidata).ToList();
        return (null, $"Hay {filas.Count} cuentas que matchean «{t}». {SiHayVarias}", candidatas);
    }
}
