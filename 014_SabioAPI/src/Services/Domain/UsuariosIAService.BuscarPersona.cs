/*
 * Resolves a person from a number or free text against the stored users. A nonzero number is
 * looked up directly. Otherwise every user is scored in memory against the uppercased text and its
 * tokens, using that user's groups and deposit name. A single top scorer becomes the match, and
 * other candidates with the same identity are split by email into duplicates and homonyms.
 */
using Microsoft.EntityFrameworkCore;      // (AsNoTracking, FirstOrDefaultAsync, ToListAsync)
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    private const int UmbralMejores = 70;    // desde acá, candidato

    /// <summary>El login como se compara con la pista en mayúsculas: sin blancos a los lados.</summary>
    private static string Colapsa(string? login) => (login ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Quién es esta persona (número o texto): identidad interna que mejor coincide, el resto de internos
    /// candidatos, las identidades externas, homónimos y duplicados. Solo consulta.
    /// </summary>
    private static async Task<PersonaHallada> BuscarPersonaAsync(SabioDbContext.SabioDbContext db, string? texto, short? numero, bool trackear, CancellationToken ct)
    {
        // Tracked entities let the caller modify and save the result; untracked ones are used for
        // a plain lookup.
        IQueryable<UsuariosModel> usuarios = trackear ? db.Usuarios : db.Usuarios.AsNoTracking();

        // Only a nonzero number is tried. If no user has it, the search falls through to the text.
        if (numero.HasValue && numero.Value > 0 || numero.HasValue && numero.Value < 0)
        {
            UsuariosModel? u = await usuarios.FirstOrDefaultAsync(x => x.Numero == numero, ct);
            if (u != null)
            {
                return new PersonaHallada { Interno = u, Como = $"número {numero}" };
            }
        }

        var t = (texto ?? "").Trim();
        // Also reached when the number lookup failed, giving a result with nothing set.
        if (t.Length == 0)
        {
            return new PersonaHallada();
        }

        string upper = t.ToUpperInvariant();
        string[] tokens = upper.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // All users are loaded because scoring happens in C#, not in the database.
        List<UsuariosModel> todos = await usuarios.ToListAsync(ct);
        Dictionary<short, List<string>> gruposDe = await GruposPorUsuarioAsync(db, ct);
        Dictionary<short, string> depositosDe = await DiccionarioDepositos(db, ct);

        List<(UsuariosModel U, int Score)> puntajes = [.. todos.Select(u => (u, Score: ScoreInterno(u, upper, tokens, gruposDe.GetValueOrDefault(u.Numero, []), depositosDe.GetValueOrDefault(u.Deposi, "")))).Where(x => x.Score >= UmbralMejores).OrderByDescending(x => x.Score)];

        List<UsuariosModel> internos = [.. puntajes.Select(x => x.U)];
        // Example: scores 90, 90 and 75 keep all three users as candidates, with top = 90 and two
        // best matches.
        var top = puntajes.Count == 0 ? 0 : puntajes[0].Score;
        List<UsuariosModel> mejores = [.. puntajes.Where(x => x.Score == top).Select(x => x.U)];
        var externos = await ObtenerIdentidadesExternasAsync(db, tokens, ct);
        if (mejores.Count > 1)
        {
            // A tie is broken only when exactly one login equals the trimmed, uppercased text.
            List<UsuariosModel> exactos = [.. mejores.Where(u => Colapsa(u.Login) == upper)];
            if (exactos.Count == 1)
            {
                mejores = exactos;             // el login exacto gana
            }
        }

        if (mejores.Count == 1)
        {
            var ident = IdentTokens(mejores[0], upper, tokens, gruposDe, depositosDe);
            // Same-identity users with the winner's normalized email count as duplicates; the rest
            // are homonyms.
            List<UsuariosModel> mismaIdent = [.. internos.Where(x => !ReferenceEquals(x, mejores[0]) && Equals(IdentTokens(x, upper, tokens, gruposDe, depositosDe), ident))];
            var mailGan = MailNorm(mejores[0].Email);
            List<UsuariosModel> duplicados = [.. mismaIdent.Where(x => MailNorm(x.Email) == mailGan)];
            List<UsuariosModel> homonimos = [.. mismaIdent.Except(duplicados)];
            var como = ComoInterno(mejores[0], upper, tokens);
            return new PersonaHallada { Interno = mejores[0], Internos = internos, Externos = externos, Como = como, Homonimos = homonimos, Duplicados = duplicados };
        }

        // No clear winner, whether zero or tied, leaves Interno unset.
        return new PersonaHallada { Internos = internos, Externos = externos };
    }
}
