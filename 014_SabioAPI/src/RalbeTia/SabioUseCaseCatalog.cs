using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.UseCases;
using SabioAPI.Services;
using SabioDbContext;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Implementación de <see cref="IUseCaseCatalog"/> para Sabio.
///
/// Une tres ideas:
///   • <b>Qué puede hacer</b> — los permisos: se consulta el servicio ya existente de permisos
///     por usuario.
///   • <b>Qué es</b> — la acción, sacada de <c>Usecase</c>.
///   • <b>Dónde cuelga</b> — su rama en el menú, sacada de <c>Arbol</c>, traducida a una cadena
///     legible de la raíz hacia abajo para que el agente pueda decir «está en Informes / Libro
///     Diario» en vez de un código.
///
/// Solo se devuelve lo que tiene permiso concedido; las entradas ocultas solo las ve root.
/// </summary>
public sealed class SabioUseCaseCatalog : IUseCaseCatalog
{
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly ISabioDbContextFactory _dbFactory;

    public SabioUseCaseCatalog(ISistemaConfigService sistemaConfig, ISabioDbContextFactory dbFactory)
    {
        _sistemaConfig = sistemaConfig;
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<UseCaseEntry>> ListGrantedAsync(
        AgentPrincipal principal, string? filtro, CancellationToken cancellationToken)
    {
        // 1) Permisos: un mapeo codigo-de-acción → concedido o no.
        var permisos = await _sistemaConfig.GetPermisosUsuarioAsync(principal.Alias);
        // An empty permission map returns early, before any database context is opened.
        if (permisos.Count == 0)
        {
            return Array.Empty<UseCaseEntry>();
        }

        var concedidos = permisos
            .Where(p => p.Value)
            .Select(p => p.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Also return empty when permissions exist but none is granted.
        if (concedidos.Count == 0)
        {
            return Array.Empty<UseCaseEntry>();
        }

        // 2) Usecase y Arbol se leen por separado y el cruce se hace en memoria.
        using var db = _dbFactory.CreateDbContext(principal.Alias);

        // Codes that start with "#" are never offered.
        var acciones = await db.Usecase.AsNoTracking()
            .Where(u => u.Codigo != null && !u.Codigo!.StartsWith("#"))
            .Select(u => new
            {
                u.Codigo,
                u.Label,
                u.Descri,
                u.Formul,
                u.Esnodo,
                u.Oculta,
                u.Rama,
            })
            .ToListAsync(cancellationToken);

        var ramas = await db.Arbol.AsNoTracking()
            .Select(a => new { a.Codigo, a.Label, a.Padre })
            .ToListAsync(cancellationToken);

        // 3) Indexar el árbol y rearmar cada rama como una cadena legible de la raíz hacia abajo
        var porCodigo = ramas
            .Where(a => !string.IsNullOrWhiteSpace(a.Codigo))
            .ToDictionary(
                a => a.Codigo!.Trim(),
                a => new RamaMenu(a.Codigo!, a.Label!, a.Padre!),
                StringComparer.OrdinalIgnoreCase);

        // Search words are computed once and reused for every entry.
        var palabras = Palabras(filtro);

        return acciones
            // solo lo que tiene permiso concedido
            .Where(f => concedidos.Contains(f.Codigo!.Trim()))
            .Where(f => principal.EsRoot || f.Oculta != true)
            .Select(f => new UseCaseEntry(
                Codigo: f.Codigo!.Trim(),
                Label: Rotulo(f.Label, f.Descri, f.Codigo!),
                Descripcion: f.Descri?.Trim(),
                Formul: f.Formul?.Trim(),
                EsPantalla: f.Esnodo == true,
                Carpeta: CarpetaDe(f.Rama, porCodigo),
                Oculta: f.Oculta == true))
            .Where(e => Coincide(e, palabras))
            // pantallas primero; luego el resto, por rótulo
            .OrderByDescending(e => e.EsPantalla)
            .ThenBy(e => e.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Sigue el padre de la rama hacia arriba hasta la raíz del menú.</summary>
    /// <remarks>
    /// El conjunto de visitados evita dar vueltas si el árbol tuviera ciclos.
    /// </remarks>
    private static string? CarpetaDe(string? rama, IReadOnlyDictionary<string, RamaMenu> porCodigo)
    {
        var camino = new List<string>();
        var visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var actual = (rama ?? "").Trim();

        // The walk stops at an empty code, at a code already seen, or at a parent missing from the
        // index. The labels gathered up to that point are still returned.
        while (actual.Length > 0 && visitados.Add(actual) && porCodigo.TryGetValue(actual, out var nodo))
        {
            var label = (nodo.Label ?? "").Trim();
            // A node with a blank label is left out of the path, but the walk still goes on to its
            // parent.
            if (label.Length > 0)
            {
                camino.Add(label);
            }
            actual = (nodo.Padre ?? "").Trim();
        }

        // Labels are collected from leaf to root, so they are reversed to read root first, e.g.
        // "Informes / Libro Diario".
        camino.Reverse();
        return camino.Count == 0 ? null : string.Join(" / ", camino);
    }

    private static string Rotulo(string? label, string? descri, string codigo)
    {
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label.Trim();
        }
        // The label falls back to the description, then to the code, so it is never blank unless
        // the code is.
        return !string.IsNullOrWhiteSpace(descri) ? descri.Trim() : codigo.Trim();
    }

    // ---------------------------------------------------------------
    // Búsqueda: sin plural ni acentos, en el lenguaje de quien consulta
    // ---------------------------------------------------------------

    /// <summary>
    /// El lenguaje de quien consulta («asientos», «cuentas») no siempre coincide con el del catálogo.
    /// Reducimos cada palabra a una forma simple: sin acentos ni mayúsculas y sin una «s» de plural
    /// al final, y descartamos las palabras vacías de esta lista.
    /// </summary>
    private static readonly HashSet<string> Vacias = new(StringComparer.Ordinal)
    {
        "de", "del", "la", "las", "el", "los", "en", "por", "para", "con", "un", "una", "y", "o", "al",
    };

    private static List<string> Palabras(string? filtro)
    {
        return Fold(filtro ?? string.Empty)
            .Split(new[] { ' ', ',', ';', '/', '-', '>', '(', ')', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 2 && !Vacias.Contains(p))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private static bool Coincide(UseCaseEntry entry, List<string> palabras)
    {
        // With no usable search words, every granted entry matches.
        if (palabras.Count == 0)
        {
            return true;
        }

        // Unimos los campos de búsqueda, cada uno ya plegado, en una sola cadena: así «anulación»
        // contiene «anulacion».
        var campos = string.Join(" | ", new[]
        {
            entry.Codigo, entry.Label, entry.Descripcion, entry.Formul, entry.Carpeta,
        }.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => Fold(c!)));

        // Cada palabra debe estar presente (en su forma singular o tal cual).
        return palabras.All(p => campos.Contains(p, StringComparison.Ordinal) || campos.Contains(Singular(p), StringComparison.Ordinal));
    }

    /// <summary>Reduce la palabra a una forma aproximada: sin la «s» de plural y sin la «-es».</summary>
    private static string Singular(string palabra)
    {
        // The "-es" rule is tried first and needs more than four letters, so "facturaciones"
        // becomes "facturacion" while "mes" stays as is. Otherwise a final "s" is dropped only
        // past three letters: "asientos" becomes "asiento".
        if (palabra.Length > 4 && palabra.EndsWith("es", StringComparison.Ordinal))
        {
            return palabra[..^2];
        }
        return palabra.Length > 3 && palabra.EndsWith('s') ? palabra[..^1] : palabra;
    }

    /// <summary>
    /// Minúsculas, sin acentos y bien formadas. En FormD una letra acentuada queda en dos partes —
    /// la letra y el acento aparte («ó» = «o» + «◌́») — y las marcas de combinación (categoría
    /// NonSpacingMark) se descartan, así que «anulación» queda como «anulacion».
    /// </summary>
    [SuppressMessage("Globalization", "CA1308:Normalize strings to uppercase",
        Justification = "Lo que quitamos son acentos, no letras: la normalización de acento (tilde vs ◌́) pesa más que la de mayúsculas, y para buscar hace falta la forma bien armada.")]
    private static string Fold(string s)
    {
        var piezas = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(piezas.Length);
        foreach (var c in piezas)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        // FormD also splits "ñ" into "n" plus a mark, so it folds to "n". Recomposing to FormC
        // only rejoins the pieces that are still left.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private sealed record RamaMenu(string Codigo, string Label, string Padre);
}
