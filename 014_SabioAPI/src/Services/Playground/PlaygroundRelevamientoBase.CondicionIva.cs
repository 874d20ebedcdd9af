/*
 * Applies playground changes to the database picked by alias, and each method opens its own
 * context from dbFactory. One moves the company to another VAT condition after checking its
 * REGIVAS category and the invoice letters it can issue. Another builds an HttpContext for the
 * sysamos user with internal roles, and a third adds price lists up to a count. Changes and
 * problems are recorded in the Resultado's Hechos and Fallas lists.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Playground;
public sealed partial class PlaygroundRelevamientoBase
{

    // «¿A qué condición frente al IVA se pasa una empresa?»: se busca en REGIVAS la categoría de esa
    // condición, se mira con qué letras factura y, si la empresa no la tenía ya, se la cambia.
    private async Task CambiarCondicionIvaAsync(string alias, string condicion, Resultado r, CancellationToken ct)
    {
        // The condition is trimmed and mapped to a codiva code. An unknown condition records a
        // failure and touches no database.
        if (!CodivaDeLaCondicion.TryGetValue(condicion.Trim(), out var codiva))
        {
            r.Fallas.Add($"condición frente al IVA: no conozco «{condicion}»");
            return;
        }
        await using var context = dbFactory.CreateDbContext(alias);
        // Every category is loaded once, and the list is reused later to find the name of the
        // company's previous category.
        var c = await context.Regiva.AsNoTracking()
            .Select(x => new { x.Numero, x.Nombre, x.Codiva }).ToListAsync(ct);
        // Several categories may share a codiva, so the one with the lowest Numero wins.
        var categoria = c.Where(x => x.Codiva == codiva).OrderBy(x => x.Numero).FirstOrDefault();
        if (categoria is null)
        {
            r.Fallas.Add($"condición frente al IVA: la base no tiene la categoría «{condicion}»");
            return;
        }
        // A blank category name falls back to the condition text the caller passed in.
        var nombre = string.IsNullOrWhiteSpace(categoria.Nombre) ? condicion : categoria.Nombre.Trim();
        var letras = await LetrasQueEmiteAsync(context, categoria.Numero, ct);
        // With no letters in the matrix the change is refused, so the company is never left unable
        // to invoice.
        if (letras.Count == 0)
        {
            r.Fallas.Add($"condición frente al IVA: la matriz de letras no dice con qué letra factura un {nombre}; no la cambio");
            return;
        }
        // The lowest-numbered company is loaded with tracking, so the assignment below is saved by
        // SaveChangesAsync.
        var empresa = await context.Empresas.OrderBy(e => e.Numero).FirstOrDefaultAsync(ct);
        if (empresa is null)
        {
            r.Fallas.Add("condición frente al IVA: la base no tiene su empresa cargada");
            return;
        }
        // For example, letters A and B give "factura con letra A y B".
        var factura = "factura con letra " + string.Join(" y ", letras);
        // Nothing is saved when the company already has this category.
        if (empresa.Regiva == categoria.Numero)
        {
            r.Hechos.Add($"Condición frente al IVA: la empresa ya era {nombre} ({factura}).");
            return;
        }
        // If the old Regiva is not among the categories, anterior is null and the "de …" part is
        // left out of the message.
        var anterior = c.FirstOrDefault(x => x.Numero == empresa.Regiva)?.Nombre?.Trim();
        empresa.Regiva = categoria.Numero;
        await context.SaveChangesAsync(ct);
        r.Hechos.Add($"Condición frente al IVA: la empresa pasa {(string.IsNullOrEmpty(anterior) ? string.Empty : "de " + anterior + " ")}a {nombre} ({factura}).");
    }

    // Un usuario root con el que la base pasa sus filtros.
    private async Task<DefaultHttpContext?> CrearHttpContextUsuarioAsync(string alias, CancellationToken ct)
    {
        await using var context = dbFactory.CreateDbContext(alias);
        var dato = await context.Usuarios.AsNoTracking()
            .Where(u => u.Login == "sysamos")
            .Select(u => new { u.Numero, u.Esroot })
            .FirstOrDefaultAsync(ct);
        // Returns null when no user has that login.
        if (dato is null)
            return null;
        var claims = new List<System.Security.Claims.Claim>
        {
            new("Alias", alias),
            new("User", "sysamos"),
            new("TipoUsuario", "0", "http://www.w3.org/2001/XMLSchema#integer32"),
            new("UserId", dato.Numero.ToString(), "http://www.w3.org/2001/XMLSchema#integer32"),
            new("role", "Interno"),
            new("role", "InternoRoot"),
        };
        // The name claim type is "User" and the role claim type is "role", so Identity.Name gives
        // the login and IsInRole sees both roles.
        return new DefaultHttpContext
        {
            User = new System.Security.Claims.ClaimsPrincipal(
                new System.Security.Claims.ClaimsIdentity(claims, "Playground", "User", "role")),
        };
    }

    // Completa las listas de precios hasta la cantidad pedida, copiando la categoría de la primera.
    private async Task CompletarListasDePreciosAsync(string alias, int cantidad, Resultado r, CancellationToken ct)
    {
        await using var context = dbFactory.CreateDbContext(alias);
        var listas = await context.Listaprecios.AsNoTracking().OrderBy(l => l.Numero).ToListAsync(ct);
        if (listas.Count >= cantidad)
            return;
        var primera = listas.FirstOrDefault();
        var nuevas = 0;
        // Numbers continue after the highest one, not after the count. For example, lists 1 and 5
        // with cantidad 4 add numbers 6 and 7, named "Lista 3" and "Lista 4".
        var numero = listas.Count == 0 ? 1 : listas.Max(l => l.Numero) + 1;
        for (var i = listas.Count + 1; i <= cantidad; i++)
        {
            context.Listaprecios.Add(new ListapreciosModel
            {
                Numero = (short)numero++,
                Descri = $"Lista {i}",
                Catego = primera != null ? primera.Catego : (short)0,
                Factor = 1m,
                Exclus = false,
                Solopre = false,
            });
            nuevas++;
        }
        await context.SaveChangesAsync(ct);
        r.Hechos.Add($"{nuevas} lista(s) de precios nuevas: quedan {cantidad}.");
    }
}
