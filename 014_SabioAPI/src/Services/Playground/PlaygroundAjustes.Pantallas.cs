using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundAjustes
{
    /// <summary>
    /// Oculta o muestra los casos de uso pedidos que todavía no estén así, a través del
    /// servicio de administración. Devuelve los códigos que cambiaron.
    /// </summary>
    private static async Task<List<string>> CambiarOcultaAsync(
        IServiceProvider sp,
        string alias,
        List<string> pedidos,
        bool ocultar,
        CancellationToken ct)
    {
        var servicio = sp.GetRequiredService<ICasosUsoAdminService>();
        var fabrica = sp.GetRequiredService<ISabioDbContextFactory>();
        // The context is created per call for the given alias and disposed in finally, even on
        // failure or cancellation.
        var db = fabrica.CreateDbContext(alias);
        try
        {
            // Codes are compared as stored, with no trimming, so a requested code must match the
            // column value exactly.
            var filas = await db.Usecase.AsNoTracking()
                .Where(u => pedidos.Contains(u.Codigo))
                .ToListAsync(ct);

            var cambiados = new List<string>();
            // Only rows whose flag differs from the request are sent, so a row already in the
            // wanted state is neither touched nor reported. A null flag counts as not hidden.
            foreach (var fila in filas.Where(f => f.Oculta.GetValueOrDefault() != ocultar))
            {
                // Every field is copied from the current row and the row itself goes as Original,
                // so the update changes only the hidden flag.
                var original = CasosUsoAdminService.DesdeFila(fila);
                var resultado = await servicio.ModificarAsync(new CasoUsoCambioDTO
                {
                    Codigo = original.Codigo,
                    Descri = original.Descri,
                    Label = original.Label,
                    EsNodo = original.EsNodo,
                    Formul = original.Formul,
                    Parame = original.Parame,
                    Rama = original.Rama,
                    Nodo = original.Nodo,
                    Bloque = original.Bloque,
                    Oculta = ocultar,
                    Image1 = original.Image1,
                    Image2 = original.Image2,
                    Webmnu = original.Webmnu,
                    Weburl = original.Weburl,
                    Config = original.Config,
                    Original = original,
                }, ct);
                if (!resultado.Success)
                {
                    // The first failure stops the loop. The caller then gets no list of the codes
                    // already changed before it.
                    throw new InvalidOperationException(original.Codigo + ": " + resultado.Error);
                }

                // Codes are returned trimmed, while the lookup above used them untrimmed.
                cambiados.Add(original.Codigo.Trim());
            }

            return cambiados;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Muestra u oculta las pantallas (casos de uso) pedidas, entrando al sistema de gestión de la
    /// demo (<see cref="CambiarOcultaAsync"/>). Devuelve los códigos que cambiaron.
    /// </summary>
    public Task<List<string>> PantallasAsync(string alias, IEnumerable<string> codigos, bool ocultar, CancellationToken ct)
        => operador.ComoSeldetiaAsync(alias, sp => CambiarOcultaAsync(sp, alias, [.. codigos], ocultar, ct), ct);

    /// <summary>
    /// El código del caso de uso que se pidió: por código exacto, si no por fórmula o
    /// descripción iguales, y si no por descripción que lo contenga. Tiene que quedar uno solo.
    /// </summary>
    private async Task<string> ResolverCasoAsync(string alias, string pedido, CancellationToken ct)
    {
        var p = pedido.Trim();
        if (p.Length == 0)
        {
            throw new ArgumentException("Falta el caso de uso (`codigo`).");
        }

        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var todos = await db.Usecase.AsNoTracking()
                .Select(u => new { u.Codigo, u.Formul, u.Descri })
                .ToListAsync(ct);

            // The whole table is loaded. An exact code match, ignoring case and padding, wins
            // before any formula or description match is tried.
            var exacto = todos.FirstOrDefault(u => string.Equals(u.Codigo.Trim(), p, StringComparison.OrdinalIgnoreCase));
            if (exacto is not null)
            {
                return exacto.Codigo.Trim();
            }

            var buscado = Normal(p);
            var candidatos = todos
                .Where(u => Normal(u.Formul ?? "") == buscado || Normal(u.Descri ?? "") == buscado)
                .ToList();
            // Matching by "description contains" is tried only when no formula or description is
            // equal, so an equal match is never mixed with partial ones.
            if (candidatos.Count == 0)
            {
                candidatos = todos
                    .Where(u => Normal(u.Descri ?? "").Contains(buscado, StringComparison.Ordinal))
                    .ToList();
            }

            switch (candidatos.Count)
            {
                case 0:
                    throw new InvalidOperationException("No hay un caso de uso «" + p + "».");
                case 1:
                    return candidatos[0].Codigo.Trim();
                default:
                    // At most eight candidates are listed, so the message stays short when the
                    // text is very broad.
                    throw new InvalidOperationException(
                        $"«{p}» puede ser {string.Join(", ", candidatos.Take(8).Select(u => u.Codigo.Trim() + " (" + u.Descri?.Trim() + ")"))}: pasá el código.");
            }
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Los códigos de los casos de uso de las ramas de la edición de tienda cuya fórmula está
    /// en <paramref name="formulas"/>; sin lista, todos.
    /// </summary>
    private async Task<List<string>> FormulasQueColgamAsync(string alias, HashSet<string>? formulas, CancellationToken ct)
    {
        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var ramas = await db.Arbol.AsNoTracking()
                .Where(a => a.Edicio == EdicionTienda)
                .Select(a => a.Codigo)
                .ToListAsync(ct);

            var casos = await db.Usecase.AsNoTracking()
                .Where(u => ramas.Contains(u.Rama))
                .Select(u => new { u.Codigo, u.Formul })
                .ToListAsync(ct);

            // A null formula counts as empty, and formulas are trimmed before lookup. The set's
            // own comparer decides case sensitivity.
            return casos.Where(u => formulas is null || formulas.Contains((u.Formul ?? "").Trim()))
                        .Select(u => u.Codigo.Trim())
                        .ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
