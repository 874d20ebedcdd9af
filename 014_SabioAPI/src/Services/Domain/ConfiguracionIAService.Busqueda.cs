/*
 * Searches one database's configuration and the product catalog for a text, and returns scored
 * findings. BuscarAsync opens a context for the alias and runs the use-case, behaviour and
 * parameter searches. Each search appends its matching candidates to a shared list and records
 * every code it reads, matching or not, in a shared set of present keys. That set then decides
 * which catalog entries count as not loaded and which web pages some screen opens, so the database
 * searches must run first. All candidates are then scored, ordered and cut to the requested limit.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Domain;

public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
{
    /// <summary>
    /// Casos de uso: registra cada código (y el formulario que abre) como presente
    /// y agrega como candidato los que coinciden con el texto buscado.
    /// </summary>
    private static async Task BuscarCasosUsoAsync(
        SabioDbContext.SabioDbContext db,
        string buscado,
        IReadOnlyList<string> palabras,
        HashSet<string> presentes,
        List<Candidato> destino,
        CancellationToken ct)
    {
        Dictionary<string, string> nombresPermiso = NombresDelCatalogo(
            ConfiguracionCatalogo.Familia.Permiso);
        // Every use case is loaded with only the five fields needed, because matching runs in
        // memory through Heno and Coincide rather than in SQL.
        var usecases = await db.Usecase
            .AsNoTracking()
            .Select(u => new { u.Codigo, u.Descri, u.Label, u.Esnodo, u.Formul })
            .ToListAsync(ct);
        foreach (var u in usecases)
        {
            string codigo = (u.Codigo ?? string.Empty).Trim();
            string descri = (u.Descri ?? string.Empty).Trim();
            string label = (u.Label ?? string.Empty).Trim();
            // Recorded before the match test so that the catalog step in BuscarAsync skips this
            // code even when the use case itself does not match the search.
            presentes.Add(Clave(FamiliaCasoUso, codigo));
            if (!string.IsNullOrWhiteSpace(u.Formul))
            {
                // The form is recorded under ClaveFormul so the web-page step can tell which pages
                // some screen of this database opens.
                presentes.Add(Clave(ClaveFormul, u.Formul.Trim()));
            }

            // The catalog's permission name for the same code is added to the searched text, so a
            // use case can be found by that name even when its own description differs.
            string haystackU = Heno(codigo, descri, label,
                nombresPermiso.GetValueOrDefault(codigo));
            if (!Coincide(buscado, palabras, haystackU))
            {
                continue;
            }
            // Only Esnodo equal to true counts as a screen; false and null both fall to the
            // action-permission text.
            string detalle = u.Esnodo == true
                ? $"pantalla, abre {(string.IsNullOrWhiteSpace(u.Formul) ? "nada" : u.Formul!.Trim())}"
                : "permiso de acción, no aparece en el menú";
            // Descripcion falls back to the label when the description is empty.
            destino.Add(new Candidato(
                new HallazgoConfiguracionDTO(
                    Familia: FamiliaCasoUso,
                    Codigo: codigo,
                    Descripcion: string.IsNullOrEmpty(descri) ? label : descri,
                    EnEstaBase: true,
                    Detalle: detalle),
                haystackU));
        }
    }

    /// <summary>
    /// Comportamientos: el campo Compor (tabla comprobantes).
    /// Un mismo comportamiento ocupa varias filas, una por comprobante: se
    /// agrupan, y el detalle lleva hasta seis de los comprobantes que lo tienen.
    /// </summary>
    private static async Task BuscarComportamientosAsync(
        SabioDbContext.SabioDbContext db,
        string buscado,
        IReadOnlyList<string> palabras,
        HashSet<string> presentes,
        List<Candidato> destino,
        CancellationToken ct)
    {
        Dictionary<string, string> nombresComportamiento = NombresDelCatalogo(
            ConfiguracionCatalogo.Familia.Comportamiento);
        // Rows with a null or empty Compor are excluded in the query, so the loop below only sees
        // comprobantes that have at least one behaviour.
        var comprobantes = await db.Comprobantes
            .AsNoTracking()
            .Where(c => c.Compor != null && c.Compor != "")
            .Select(c => new { c.Codigo, c.Compor })
            .ToListAsync(ct);
        // Codes are grouped ignoring case, so "abc" and "ABC" from different rows end up in the
        // same list.
        var cuentasPorCompor = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in comprobantes)
        {
            // Compor holds pairs separated by ';' and only the text before the first '=' is kept.
            // For example, "A=1;;B=x=y;A=3" yields A, B and A again; the empty entry is dropped.
            foreach (string par in (c.Compor ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string comporCod = par.Split('=', 2)[0].Trim();
                if (comporCod.Length == 0)
                {
                    continue;
                }
                if (!cuentasPorCompor.TryGetValue(comporCod, out List<string>? cuentas))
                {
                    cuentasPorCompor[comporCod] = cuentas = [];
                }
                string cuenta = (c.Codigo ?? string.Empty).Trim();
                // The comprobante is listed once per behaviour even when its Compor repeats the
                // code, as A does in the example above.
                if (!cuentas.Contains(cuenta))
                {
                    cuentas.Add(cuenta);
                }
            }
        }
        foreach (KeyValuePair<string, List<string>> par in cuentasPorCompor)
        {
            string codigo = par.Key;
            List<string> cuentas = par.Value;
            // The key is recorded for every grouped behaviour, before the match test, for the same
            // reason as with use cases.
            presentes.Add(Clave(FamiliaComportamiento, codigo));
            // When the catalog has no name for the code, the code itself serves as the name.
            string nombre = nombresComportamiento.GetValueOrDefault(codigo) ?? codigo;
            string haystack = Heno(codigo, nombre);
            if (!Coincide(buscado, palabras, haystack))
            {
                continue;
            }
            // The detail lists the first six comprobantes in the order they were read and adds "…"
            // when there are more. With eight, six are shown.
            destino.Add(new Candidato(
                new HallazgoConfiguracionDTO(
                    Familia: FamiliaComportamiento,
                    Codigo: codigo,
                    Descripcion: nombre,
                    EnEstaBase: true,
                    Detalle: $"puesto en {string.Join(", ", cuentas.Take(6))}{(cuentas.Count > 6 ? "…" : "")}"),
                haystack));
        }
    }

    /// <summary>
    /// Parámetros generales de la empresa (tabla parametros): se indica si la
    /// fila tiene valores cargados o existe vacía.
    /// </summary>
    private static async Task BuscarParametrosAsync(
        SabioDbContext.SabioDbContext db,
        string buscado,
        IReadOnlyList<string> palabras,
        HashSet<string> presentes,
        List<Candidato> destino,
        CancellationToken ct)
    {
        // The company number is taken from the first Empresas row. FirstAsync throws when the
        // table has no rows.
        short emp = await db.Empresas
            .Select(e => e.Numero)
            .FirstAsync(ct);
        Dictionary<string, string> nombresParametro = NombresDelCatalogo(
            ConfiguracionCatalogo.Familia.ParametroGeneral);
        // Only rows of that company are read, and the query yields just whether Texto1 and Memo1
        // hold text, not their contents.
        var parametros = await db.Parametros
            .AsNoTracking()
            .Where(p => p.Empres == emp)
            .Select(p => new
            {
                p.Codigo,
                p.Descri,
                p.Boole1,
                p.Numer1,
                p.Fecha1,
                TieneTexto = p.Texto1 != null && p.Texto1 != "",
                TieneMemo = p.Memo1 != null && p.Memo1 != "",
            })
            .ToListAsync(ct);
        foreach (var p in parametros)
        {
            string codigo = (p.Codigo ?? string.Empty).Trim();
            string descri = (p.Descri ?? string.Empty).Trim();
            presentes.Add(Clave(FamiliaParametro, codigo));
            string haystack = Heno(codigo, descri, nombresParametro.GetValueOrDefault(codigo));
            if (!Coincide(buscado, palabras, haystack))
            {
                continue;
            }
            // A row counts as loaded if any value field is set. A Numer1 of 0 and a Boole1 of
            // false count as empty, so a row holding only those reads as empty.
            bool cargado = (p.Boole1 == true)
                || (p.Numer1 ?? 0) != 0
                || p.Fecha1 != null
                || p.TieneTexto
                || p.TieneMemo;
            destino.Add(new Candidato(
                new HallazgoConfiguracionDTO(FamiliaParametro, codigo, descri, true,
                    cargado ? "con valores cargados" : "la fila existe pero está vacía"),
                haystack));
        }
    }

    /// <summary>
    /// Busca en la configuración de esta base (casos de uso, comportamientos y parámetros) y en el
    /// catálogo del producto lo que esta base no tiene cargado; con las páginas públicas del
    /// portal, también las páginas que coinciden. Devuelve hasta <paramref name="tope"/>
    /// hallazgos, los de más puntaje primero.
    /// </summary>
    public async Task<BusquedaConfiguracionDTO> BuscarAsync(string alias, string texto, int tope, CancellationToken ct,
        IReadOnlyList<(string Nombre, IReadOnlyList<string> Paginas)>? paginasWeb = null)
    {
        // Busqueda keeps the trimmed text as the user wrote it, while buscado is the normalized
        // form used for every comparison.
        var resultado = new BusquedaConfiguracionDTO { Busqueda = (texto ?? string.Empty).Trim() };
        string buscado = Normalizar(resultado.Busqueda).Trim();
        // An empty or blank search returns at once with a warning and no findings, without opening
        // the database.
        if (buscado.Length == 0)
        {
            resultado.Avisos.Add("Decime qué buscar.");
            return resultado;
        }
        // Duplicate words are removed, so "stock stock" gives one word. This keeps the word
        // fraction in the score from counting the same word twice.
        List<string> palabras = buscado.Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

        // Keys are built by Clave as family, '|' and the trimmed code, and compared ignoring case.
        var presentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidatos = new List<Candidato>();
        await using (SabioDbContext.SabioDbContext db = _db.CreateDbContext(alias))
        {
            // The use-case and parameter searches run only with read permission. Otherwise a
            // warning is added and that family's rows are neither listed nor recorded.
            if (await PuedeLeerAsync(alias, PermisoVerCasosUso))
                await BuscarCasosUsoAsync(db, buscado, palabras, presentes, candidatos, ct);
            else
                resultado.Avisos.Add(SinLectura(PermisoVerCasosUso, "la configuración de casos de uso"));
            // Behaviours are searched without any permission check.
            await BuscarComportamientosAsync(db, buscado, palabras, presentes, candidatos, ct);
            if (await PuedeLeerAsync(alias, PermisoVerParametros))
                await BuscarParametrosAsync(db, buscado, palabras, presentes, candidatos, ct);
            else
                resultado.Avisos.Add(SinLectura(PermisoVerParametros, "los parámetros generales"));
        }

        // Lo que el producto conoce y esta base no tiene cargado.
        foreach (ConfiguracionCatalogo.Entrada e in ConfiguracionCatalogo.Entradas)
        {
            // Any catalog group other than ParametroGeneral and Comportamiento, such as Permiso,
            // is treated as a use case.
            string familia = e.Grupo switch
            {
                ConfiguracionCatalogo.Familia.ParametroGeneral => FamiliaParametro,
                ConfiguracionCatalogo.Familia.Comportamiento => FamiliaComportamiento,
                _ => FamiliaCasoUso
            };
            // Catalog entries already recorded as present are skipped, so the same code is not
            // listed twice, once as loaded and once as missing.
            if (presentes.Contains(Clave(familia, e.Codigo))) continue;
            string heno = Heno(e.Codigo, e.Nombre);
            if (!Coincide(buscado, palabras, heno)) continue;
            candidatos.Add(new Candidato(
                new HallazgoConfiguracionDTO(familia, e.Codigo, e.Nombre, false, "del catálogo del producto; en esta base no está cargado"),
                heno));
        }

        // With no pages given, this step adds nothing.
        foreach (var (nombre, paginas) in paginasWeb ?? [])
        {
            string heno = Heno([nombre, .. paginas]);
            if (!Coincide(buscado, palabras, heno)) continue;
            // A page counts as being in this database when at least one use case has it as its
            // form.
            var abren = paginas.Where(p => presentes.Contains(Clave(ClaveFormul, p))).ToList();
            candidatos.Add(new Candidato(
                new HallazgoConfiguracionDTO(FamiliaPaginaWeb, nombre, nombre, abren.Count > 0,
                    abren.Count > 0 ? $"la abre {string.Join(", ", abren)}" : "ninguna pantalla de esta base la abre"),
                heno));
        }

        foreach (Candidato c in candidatos)
        {
            // The score is 2 when the normalized code equals the search, plus 1 when the whole
            // search appears in the searched text, plus the share of words found. For example,
            // with two words, a code that differs and a text containing both words but not the
            // phrase, the score is 0 + 0 + 2/2 = 1.
            c.Puntaje = (string.Equals(Normalizar(c.Hallazgo.Codigo), buscado, StringComparison.Ordinal) ? 2 : 0)
                + (c.Heno.Contains(buscado, StringComparison.Ordinal) ? 1 : 0)
                + palabras.Count(p => c.Heno.Contains(p, StringComparison.Ordinal)) / (double)palabras.Count;
        }

        List<Candidato> ordenados = OrdenarCandidatos(candidatos).ToList();
        // A limit of zero or less still returns one finding.
        int cuantos = Math.Max(1, tope);
        resultado.Hallazgos = ordenados.Take(cuantos).Select(c => c.Hallazgo).ToList();
        // Recortados counts what was left out. With 10 candidates and a limit of 3, three are
        // returned and Recortados is 7.
        resultado.Recortados = Math.Max(0, ordenados.Count - cuantos);
        return resultado;
    }

    /// <summary>
    /// Family label for the web-page findings; the database and catalog findings use the other
    /// family constants.
    /// </summary>
    private const string FamiliaPaginaWeb = "página web";

    /// <summary>Código y nombre de cada entrada del catálogo del producto de esa familia.</summary>
    private static Dictionary<string, string> NombresDelCatalogo(ConfiguracionCatalogo.Familia familia)
        => ConfiguracionCatalogo.Entradas
            .Where(e => e.Grupo == familia)
            .GroupBy(e => e.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Nombre, StringComparer.OrdinalIgnoreCase);

    /// <summary>La clave con que se anota lo presente: familia y código.</summary>
    private static string Clave(string familia, string codigo) => familia + "|" + (codigo ?? string.Empty).Trim();

    /// <summary>El texto donde se busca: las partes con texto, normalizadas.</summary>
    private static string Heno(params string?[] partes)
        => Normalizar(string.Join(" ", partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim())));

    /// <summary>Coincide si el texto buscado está entero o están todas sus palabras.</summary>
    private static bool Coincide(string buscado, IReadOnlyList<string> palabras, string heno)
        => heno.Contains(buscado, StringComparison.Ordinal)
           || (palabras.Count > 0 && palabras.All(p => heno.Contains(p, StringComparison.Ordinal)));
}
