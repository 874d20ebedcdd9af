/*
 * Resolves a free-text hint to exactly one system user, returning either their login and name or
 * an error text that lists candidates or asks for clarification. All users are loaded once, then a
 * chain of passes runs in order: user number, exact case-insensitive match, match on folded text,
 * all words, then any word. Each pass runs only when the earlier ones gave no single answer.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    public async Task<(string? Login, string? Nombre, string? Error)> UsuarioPorPistaAsync(
        string pista, string? alias, CancellationToken ct)
    {
        string t = pista.Trim();
        // The context is created per call for the given alias and disposed when the method ends.
        await using SabioDbContext.SabioDbContext dbContext = _db.CreateDbContext(alias);
        // Only four columns are queried. Trimming and null-to-empty happen in memory, and users
        // whose trimmed login is empty are dropped, so they can never be returned.
        List<UsuarioInterno> lista = (await dbContext.Usuarios.AsNoTracking()
                .Select(u => new { u.Numero, u.Login, u.Nombre, u.Email })
                .ToListAsync(ct))
            .Select(u => new UsuarioInterno(u.Numero, (u.Login ?? "").Trim(),
                (u.Nombre ?? "").Trim(), (u.Email ?? "").Trim()))
            .Where(u => u.Login.Length > 0)
            .ToList();

        // El número de usuario también se acepta como pista.
        if (short.TryParse(t, out short numero))
        {
            // A numeric hint that matches no user is not an error; it falls through to the text
            // passes.
            UsuarioInterno? porNumero = lista.FirstOrDefault(u => u.Numero == numero);
            if (porNumero is not null) return UsuarioResuelto(porNumero);
        }

        // Primera pasada, coincidencia exacta ignorando mayúsculas.
        List<UsuarioInterno> exactos = lista.Where(u =>
            t.Equals(u.Login, StringComparison.OrdinalIgnoreCase)
            || t.Equals(u.Nombre, StringComparison.OrdinalIgnoreCase)
            || (u.Email.Length > 0 && t.Equals(u.Email, StringComparison.OrdinalIgnoreCase))).ToList();
        if (exactos.Count == 1) return UsuarioResuelto(exactos[0]);

        // Segunda pasada, sobre la pista plegada.
        string plegada = Plegar(t);
        List<UsuarioInterno> plegados = lista.Where(u =>
            plegada == Plegar(u.Login)
            || plegada == Plegar(u.Nombre)
            || (u.Email.Length > 0 && plegada == Plegar(u.Email))).ToList();
        // Folded matches count only when the exact pass found nothing. With two exact hits, a
        // single folded hit is ignored and the two exact hits are listed.
        if (exactos.Count == 0 && plegados.Count == 1) return UsuarioResuelto(plegados[0]);

        // Tercera pasada, por palabras: todas las de la pista en el login, el nombre o el
        // usuario del correo.
        List<string> palabras = PalabrasDePista(plegada);
        // Earlier ambiguous sets take precedence over word search. For example, three folded hits
        // and no exact ones skip the word filter entirely.
        List<UsuarioInterno> porPalabras = exactos.Count > 1 ? exactos
            : plegados.Count > 1 ? plegados
            : palabras.Count == 0 ? []
            : lista.Where(u =>
            {
                string nom = Plegar(u.Nombre);
                // Every word must appear in the login, the folded name, or the part of the email
                // before '@'.
                return palabras.All(p => u.Login.Contains(p) || nom.Contains(p)
                    || u.Email.Split('@')[0].Contains(p));
            }).ToList();
        if (porPalabras.Count == 1) return UsuarioResuelto(porPalabras[0]);
        // Sin candidatos por todas las palabras: se prueba con cualquiera de ellas.
        if (porPalabras.Count == 0)
        {
            // With no words, or no user containing any word, the method gives up with a not-found
            // message.
            List<UsuarioInterno> detalle = palabras.Count == 0 ? []
                : lista.Where(u =>
                {
                    string nom = Plegar(u.Nombre);
                    return palabras.Any(p => u.Login.Contains(p) || nom.Contains(p)
                        || u.Email.Split('@')[0].Contains(p));
                }).ToList();
            if (detalle.Count == 0) return (null, null, $"No encontr" + (char)233 + " un usuario del sistema con \u00AB" + t + "\u00BB (por login, nombre, correo o n" + (char)250 + "mero). No dej" + (char)233 + " nada en el borrador: preguntale al usuario cu" + (char)225 + "l es y volv" + (char)233 + " a llamar con lo que diga.");
            porPalabras = detalle;
        }

        string prefijo = "\u00AB" + t + "\u00BB no da un único usuario del sistema; pueden ser: ";
        // At most TopeParecidos candidates are listed, in the order the query returned them.
        IEnumerable<UsuarioInterno> puestos = porPalabras.Take(TopeParecidos);
        return (null, null, prefijo + string.Join("; ", puestos.Select(u => u.Login + " (" + u.Nombre + ")"))
            + ". No dejé nada en el borrador: si uno solo es evidente, volvé a llamar con su login; si no, preguntá cuál con `elegir`.");
    }
}
