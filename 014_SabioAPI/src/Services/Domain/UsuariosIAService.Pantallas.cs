using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Escrituras de usuarios para el asistente: pertenencias a grupos y pantallas particulares.
/// Las escrituras de membresía van por GrabarMembresiaYSupervisorAsync (el dueño de estas
/// tablas), no por SQL propio.
/// </summary>
public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    /// <summary>
    /// De las pistas que quedaron sin persona («no hay un interno»), devuelve las que ya figuran
    /// en un alta pendiente ("grabar") del borrador de la sesión.
    /// </summary>
    private List<string> PersonasEnAltaDelBorrador(UsuarioWriteSesion sesion, string alias, IReadOnlyList<string> sinPersona)
    {
        var altas = _previa.Items(sesion, alias)
            .Where(i => !i.Hecho && i.Tipo == "grabar")
            .Select(i => Fold(i.Destino) + " " + Fold(i.Resumen))
            .ToList();
        if (altas.Count == 0)
            return new List<string>();
        return sinPersona
            .Where(p => p.EndsWith(" (no hay un interno)", StringComparison.Ordinal))
            .Where(p =>
            {
                // Strips the suffix before folding, so "Ana Pérez (no hay un interno)" becomes
                // "ana perez". Hints under 3 characters are ignored so they cannot match almost
                // any pending entry.
                var pista = Fold(p[..^" (no hay un interno)".Length]);
                return pista.Length >= 3 && altas.Any(a => a.Contains(pista, StringComparison.Ordinal));
            })
            .ToList();
    }

    /// <summary>
    /// Pista que nombra a la IA misma (no una pantalla de un módulo): un código de capacidad IA
    /// tal cual, o una frase conocida que lleva a IAUSAR____.
    /// </summary>
    private static string? CapacidadIAExplicita(string pista)
    {
        var trim = (pista ?? "").Trim();
        if (trim.Length == 0) return null;
        foreach (var codigoIA in CapacidadesIA)
            if (codigoIA.Equals(trim, StringComparison.OrdinalIgnoreCase)) return codigoIA;
        var fold = Fold(trim);
        return fold switch
        {
            "selrovik" or "la ia" or "usar selrovik" or "permiso ia" or "usar la ia" or "usar el asistente" or "usar asistente" or "acceso a la ia" or "agente consultor" or "iausar" => "IAUSAR____",
            _ => null
        };
    }

    /// <summary>Pantalla que se puede otorgar: con código, no bloque, ni regla (#), ni capacidad IA.</summary>
    private static bool EsPantallaOtorgable(string? codigo, bool? bloque)
    {
        var trim = (codigo ?? "").Trim();
        // A leading '#' marks a rule; blocks and AI capability codes also cannot be granted as
        // screens.
        return trim.Length > 0 && !trim.StartsWith('#') && !(bloque ?? false) && !CapacidadesIA.Contains(trim);
    }

    /// <summary>Plural sencillo: suma la forma sin la "s" final para la comparación.</summary>
    private static List<string> StemsDePista(string fold)
    {
        var stems = new List<string> { fold };
        // Requires at least 5 characters and no "ss" ending, so "clientes" also yields "cliente"
        // while "mes" or "acceso" stay as they are.
        if (fold.Length >= 5 && fold.EndsWith('s') && !fold.EndsWith("ss", StringComparison.Ordinal))
            stems.Add(fold[..^1]);
        return stems;
    }

    /// <summary>Minúsculas + sin acentos, para comparar nombres con lo que escribió el cliente.</summary>
    private static string Fold(string? s)
    {
        // FormD splits an accented letter into its base and a combining mark. The marks are
        // dropped below, so "Peña" folds to "pena".
        var d = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        }
        // Recomposes whatever is left so that Ordinal comparisons against other folded text line
        // up.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static async Task<HashSet<string>> CodigosPerfilAsync(SabioDbContext.SabioDbContext db, short numero, CancellationToken ct)
    {
        var hechos = await db.Perusuarios.AsNoTracking()
            .Where(p => p.Usuari == numero && p.Habili)
            .Select(p => p.Casous)
            .ToListAsync(ct);
        return hechos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static async Task SincronizarPantallasDesdeAsync(SabioDbContext.SabioDbContext db, short destino, short origen, CancellationToken ct)
    {
        // The source set holds only enabled codes, trimmed and case-insensitive.
        var source = await CodigosPerfilAsync(db, origen, ct);
        // Tracked query: removals take effect on the caller's SaveChanges. Destination rows whose
        // code is in the source are kept, including disabled ones, and MaterializarPackAsync
        // re-enables them.
        var hechas = await db.Perusuarios.Where(p => p.Usuari == destino).ToListAsync(ct);
        foreach (var perfil in hechas)
        {
            var codigo = (perfil.Casous ?? "").Trim();
            if (!source.Contains(codigo)) db.Perusuarios.Remove(perfil);
        }
        await MaterializarPackAsync(db, destino, source.ToList(), ct);
    }

    private static async Task ApagarPantallasAsync(SabioDbContext.SabioDbContext db, short numero, IReadOnlyList<string> codigos, CancellationToken ct)
    {
        if (codigos.Count == 0) return;
        // Case-insensitive matching, and stored codes are trimmed before the lookup.
        var set = codigos.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hechas = await db.Perusuarios.Where(p => p.Usuari == numero).ToListAsync(ct);
        foreach (var perfil in hechas)
            if (set.Contains((perfil.Casous ?? "").Trim())) db.Perusuarios.Remove(perfil);
    }

    /// <summary>
    /// Devuelve el grupo al que apunta la pista por nombre (igual, o contenido si tiene 4 letras
    /// o más). Si no está, lo crea en su misma tabla con el próximo número libre (short, máx 32767).
    /// </summary>
    private async Task<(GruposModel? grupo, string? error)> AsegurarGrupoAsync(SabioDbContext.SabioDbContext db, string nombre, CancellationToken ct)
    {
        var fold = Fold(nombre);
        // Only groups with a positive number count, both for matching by name and for the maximum.
        var presentes = await db.Grupos.Where(g => g.Numero > 0).ToListAsync(ct);
        // An exact folded name wins first; containment is tried only for hints of 4 or more
        // characters, and the first group in table order that contains the hint is returned.
        var hallado = presentes.FirstOrDefault(g => Fold(g.Nombre) == fold)
            ?? presentes.FirstOrDefault(g => fold.Length >= 4 && Fold(g.Nombre).Contains(fold));
        if (hallado is not null) return (hallado, null);

        // The new number is the current maximum plus one, so gaps are not reused: groups 1, 2 and
        // 7 give 8, and an empty table gives 1. Past 32767 the check below returns an error
        // instead of wrapping the short.
        var proximo = presentes.Count == 0 ? 0 : presentes.Max(g => g.Numero);
        var numero = proximo + 1;
        if (numero < 1 || numero > 32767) return (null, "No hay número libre para un grupo nuevo.");

        var alta = new GruposModel { Numero = (short)numero, Nombre = Left(nombre, 40) };
        db.Grupos.Add(alta);
        await db.SaveChangesAsync(ct);
        return (alta, null);
    }

    /// <summary>
    /// Reemplaza LA LISTA ENTERA de un grupo (es un campo de clon). Solo borra y agrega en
    /// memoria: el SaveChanges queda para quien llama. Cada código se corta a 10 y no se repite.
    /// </summary>
    private static async Task ReemplazarPergrupoAsync(SabioDbContext.SabioDbContext db, short numero, IReadOnlyList<string> codigos, CancellationToken ct)
    {
        // Old rows are removed and new ones added in the same context, so nothing is persisted
        // until the caller saves.
        var previos = await db.Pergrupo.Where(p => p.Grupo == numero).ToListAsync(ct);
        db.Pergrupo.RemoveRange(previos);
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var codigo in codigos)
        {
            // Cutting to 10 characters happens before the duplicate check, so two codes with the
            // same first 10 characters collapse into one row. Empty codes are skipped.
            var c = Left(codigo, 10);
            if (c.Length > 0 && vistos.Add(c)) db.Pergrupo.Add(new PergrupoModel { Grupo = numero, Casous = c });
        }
    }

    /// <summary>'sumar' | 'quitar' | 'reemplazar'. Sin nada, y SIN reemplazo total, se suma.</summary>
    private static string ModoPack(string? modo, bool todas)
    {
        // A full replacement overrides any requested mode. An unknown or empty mode falls back to
        // "sumar".
        if (todas) return "reemplazar";
        var m = (modo ?? "").Trim().ToLowerInvariant();
        return m is "quitar" or "reemplazar" ? m : "sumar";
    }

    private static List<string> PackFinal(IReadOnlyCollection<string> actual, IReadOnlyCollection<string> pedido, string modo)
        => modo switch
        {
            "quitar" => actual.Where(c => !pedido.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList(),
            "reemplazar" => pedido.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            _ => actual.Concat(pedido).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };

    private static async Task<List<string>> PackActualAsync(SabioDbContext.SabioDbContext db, short numero, CancellationToken ct)
    {
        var actual = await db.Pergrupo.AsNoTracking().Where(p => p.Grupo == numero).Select(p => p.Casous).ToListAsync(ct);
        // Blank codes are dropped and padding trimmed so PackFinal compares clean values.
        return actual.Select(c => (c ?? "").Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string Lista(IReadOnlyList<string> nombres)
        => nombres.Count > 8 ? string.Join(", ", nombres.Take(8)) + $" y {nombres.Count - 8} más" : string.Join(", ", nombres);

    /// <summary>
    /// Graba la membresía por el servicio de gestión (el dueño de estas tablas): con soloEste
    /// queda solo en ese grupo, si no se suma a los que ya tenía. Con quitarRoot deja de ser
    /// supervisor y con limpiarParticulares se le borran los permisos particulares.
    /// </summary>
    private async Task<string?> AjustarPersonaAlGrupoAsync(string alias, short numeroUsu, short numeroGrupo, bool soloEste, bool quitarRoot, bool limpiarParticulares, CancellationToken ct)
    {
        var ficha = await _gestion.ObtenerUsuarioAsync(alias, numeroUsu, ct);
        if (ficha is null) return $"No encontré al usuario {numeroUsu} para meterlo en el grupo.";

        List<short> numerosGrupos;
        // Only this group: every earlier membership is dropped by the save below.
        if (soloEste)
        {
            numerosGrupos = new List<short> { numeroGrupo };
        }
        else
        {
            var previos = await _gestion.ConsultarGruposUsuarioAsync(alias, numeroUsu, ct);
            // Existing groups are kept, and Distinct prevents listing the target group twice if
            // the person is already in it.
            numerosGrupos = previos.Select(g => g.Numero).Append(numeroGrupo).Distinct().ToList();
        }

        // null leaves the supervisor flag as it is; only quitarRoot forces false.
        bool? nuevoRoot = quitarRoot ? false : null;
        var grabado = await _gestion.GrabarMembresiaYSupervisorAsync(alias, numeroUsu, numerosGrupos, nuevoRoot, ct);
        if (!grabado.Success) return grabado.Mensaje ?? "No pude actualizar la membresía.";

        // Particular permissions are cleared only after the membership has been saved; a failed
        // save returns before this point.
        if (limpiarParticulares)
            await _gestion.QuitarPermisosUsuarioAsync(alias, numeroUsu, ct);
        return null;
    }

    /// <summary>Deja habilitados los códigos pedidos para el usuario: reactiva los que ya tiene y agrega los que faltan.</summary>
    private static async Task MaterializarPackAsync(SabioDbContext.SabioDbContext db, short numUsu, IReadOnlyList<string> codigos, CancellationToken ct)
    {
        var hechas = await db.Perusuarios.Where(p => p.Usuari == numUsu).ToListAsync(ct);
        // Keys are trimmed, and matching ignores case, so a stored code with padding is still
        // found and reused.
        var porCodigo = hechas.ToDictionary(p => (p.Casous ?? "").Trim(), p => p, StringComparer.OrdinalIgnoreCase);
        foreach (var codigo in codigos)
        {
            if (porCodigo.TryGetValue(codigo, out var perfil))
            {
                perfil.Habili = true;
            }
            else
            {
                var alta = new PerusuariosModel { Usuari = numUsu, Casous = codigo, Habili = true };
                db.Perusuarios.Add(alta);
                // Recording the new row stops a later repeat of the same code, in any case, from
                // adding a second row.
                porCodigo[codigo] = alta;
            }
        }
    }

    /// <summary>Invalida las cachés de permisos, nodos y árbol del alias.</summary>
    private async Task InvalidarCachesAsync(string alias)
    {
        // Permissions, nodes and tree are invalidated one after another for the same alias.
        await _sistemaConfig.InvalidatePermisosCacheAsync(alias);
        await _sistemaConfig.InvalidateNodosCacheAsync(alias);
        await _sistemaConfig.InvalidateArbolCacheAsync(alias);
    }

    /// <summary>Aviso cuando hay otras personas con nombre parecido que no se tocan.</summary>
    private static string? AvisoDeHomonimos(PersonaHallada hallado)
    {
        // No warning without a resolved person or when there are no similar names.
        if (hallado.Interno is null || hallado.Homonimos.Count == 0) return null;
        var otros = hallado.Homonimos.Select(u =>
        {
            var marcas = new List<string>();
            if (u.Esroot == true) marcas.Add("supervisor");
            if (u.Habili == true) marcas.Add("bloqueado");
            return Nombrar(u) + (marcas.Count > 0 ? $" ({string.Join(", ", marcas)})" : "");
        });
        return $"OJO: esto es para {Nombrar(hallado.Interno)}. Hay otra(s) persona(s) que se llaman parecido y NO se tocan: {string.Join("; ", otros)}. Si era otro, decímelo y lo cambio.";
    }

    /// <summary>Nota cuando la misma persona aparece en más de una fila con el mismo mail.</summary>
    private static string? NotaDeDuplicado(PersonaHallada hallado)
    {
        // No note without a resolved person or when there are no duplicate rows.
        if (hallado.Interno is null || hallado.Duplicados.Count == 0) return null;
        var otras = hallado.Duplicados.Select(u => Nombrar(u) + (u.Habili == true ? " (ya estaba bloqueado de antes)" : " (hoy puede entrar)"));
        return $"Ojo: {Nombrar(hallado.Interno)} está duplicado con el mismo mail. Se trabajó sobre esa fila; la(s) otra(s): {string.Join("; ", otras)}. Son la misma persona en más de una fila.";
    }

    /// <summary>
    /// Cuántos tokens útiles de la consulta pegan con el login, el nombre o el mail del usuario.
    /// </summary>
    private static int IdentTokens(UsuariosModel u, string upper, string[] tokens, Dictionary<short, List<string>> gruposDe, Dictionary<short, string> depositosDe)
    {
        var toks = TokensUtiles(tokens);
        // With no useful tokens the score is 0.
        if (toks.Length == 0) return 0;
        var login = Fold(u.Login);
        var nombre = Fold(u.Nombre);
        var email = Fold(u.Email);
        // Each token counts once, even if it matches more than one field.
        return toks.Count(tok => Pega(tok, login) || Pega(tok, nombre) || Pega(tok, email));
    }

    /// <summary>
    /// ¿Comparten alguna palabra (de más de 2 letras) entre los dos nombres?
    /// </summary>
    private static bool CompartenNombre(string unNombre, string otroNombre)
    {
        var unas = Palabras(Fold(unNombre)).Where(w => w.Length > 2).ToHashSet(StringComparer.Ordinal);
        var otras = Palabras(Fold(otroNombre)).Where(w => w.Length > 2).ToHashSet(StringComparer.Ordinal);
        // An empty word set on either side always gives false.
        return unas.Count > 0 && otras.Count > 0 && unas.Overlaps(otras);
    }

    /// <summary>
    /// Palabras de datos libres: cualquier carácter que no sea letra ni dígito separa, así no se
    /// escapa un guion ni un separador raro entre nombre y apellido colados en el mismo campo.
    /// </summary>
    private static IEnumerable<string> Palabras(string texto)
    {
        var palabra = new StringBuilder();
        foreach (var c in texto ?? "")
        {
            if (char.IsLetterOrDigit(c))
            {
                palabra.Append(c);
                continue;
            }
            // Each run of separators ends the current word; consecutive separators yield no empty
            // words.
            if (palabra.Length > 0)
            {
                yield return palabra.ToString();
                palabra.Clear();
            }
        }
        // Emits the last word when the text does not end in a separator.
        if (palabra.Length > 0) yield return palabra.ToString();
    }
}
