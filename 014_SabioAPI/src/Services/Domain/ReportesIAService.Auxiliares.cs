using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using QuataTia;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>Las herramientas del agente IA que arman <b>reportes por chat</b>: validación de los botones de acción,
/// búsqueda de informes por puntaje y rutas del menú de informes.</summary>
public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
{
    /// <summary>Valida los botones de acción y las columnas editables que pide el modelo: las columnas editables tienen que
    /// ser columnas del informe, hay hasta 3 botones y cada uno necesita un nombre y un SQL que <b>grabe</b> (no arranca con
    /// <c>SELECT</c> ni <c>WITH</c>). En cada script (el del botón, el previo y el final) cada <c>@TOKEN</c> tiene que ser
    /// una columna del informe o una entrada, y la sentencia se prepara contra la base: el error que dé vuelve al modelo
    /// tal cual.</summary>
    private async Task<(List<InformeAccionDTO>? acciones, List<string>? editables, string? error)> ValidarAccionesAsync(string? alias, InformePropuestaDTO pedido, IReadOnlyList<VistaPreviaColumnaDTO> columnas, IReadOnlyList<EntradaExportacionDTO> entradas)
    {
        if (pedido.Acciones == null && pedido.ColumnasEditables == null) return (null, null, null);
        // Columns and input keys are compared without case, so @Cliente matches a column
        // "CLIENTE".
        HashSet<string> deLaGrilla = (columnas ?? Array.Empty<VistaPreviaColumnaDTO>()).Select(c => c.Nombre).Where(c => !string.IsNullOrWhiteSpace(c)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var editables = pedido.ColumnasEditables?.Select(c => (c ?? string.Empty).Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var extras = editables?.Where(c => !deLaGrilla.Contains(c)).ToList() ?? [];
        // Editable columns are checked before the buttons, so a bad column fails the request even
        // when the buttons are valid.
        if (extras.Count > 0) return (null, null, "Las columnas editables tienen que ser columnas del informe (su alias). No están: " + string.Join(", ", extras) + ".");
        // An entry with neither a name nor SQL is dropped silently. An entry with only one of them
        // is kept, so it fails below with a specific message.
        var acciones = pedido.Acciones?.Where(a => a != null && (!string.IsNullOrWhiteSpace(a.Nombre) || !string.IsNullOrWhiteSpace(a.Sql))).ToList();
        // The limit of 3 is counted after blank entries are removed, matching the three slots
        // Parbt1..3 on the header.
        if (acciones != null && acciones.Count > 3) return (null, null, "Una exportación tiene hasta 3 botones de acción: juntá los que hagan lo mismo.");
        HashSet<string> parametros = new HashSet<string>(deLaGrilla.Concat((entradas ?? Array.Empty<EntradaExportacionDTO>()).Select(e => e.Key).Where(k => !string.IsNullOrWhiteSpace(k))), StringComparer.OrdinalIgnoreCase);
        var normalizadas = new List<InformeAccionDTO>();
        foreach (var accion in acciones ?? [])
        {
            // The name is capped at 30 characters before it is checked, and error messages show
            // the capped name.
            string nombre = Recortar((accion.Nombre ?? string.Empty).Trim(), 30);
            if (nombre.Length == 0) return (null, null, "Cada botón de acción necesita un nombre (lo que dice el botón).");
            string sql = (accion.Sql ?? string.Empty).Trim();
            if (sql.Length == 0) return (null, null, "El botón «" + nombre + "» no tiene SQL.");
            // Only the first word is checked. Any script that begins with SELECT or WITH is
            // rejected, whatever it does later.
            if (sql.StartsWith("select", StringComparison.OrdinalIgnoreCase) || sql.StartsWith("with", StringComparison.OrdinalIgnoreCase))
                return (null, null, "El SQL del botón «" + nombre + "» tiene que grabar (UPDATE, INSERT, DELETE, MERGE, UPDATE OR INSERT, EXECUTE PROCEDURE o EXECUTE BLOCK): para leer, el informe ya es el SELECT.");
            // Los tres scripts pasan por la misma prueba: lo que no se puede preparar, no se guarda.
            foreach ((string etapa, string texto) in new (string, string)[] { ("", sql), (" (previo)", accion.SqlPrevio), (" (final)", accion.SqlFinal) })
            {
                // An empty pre or final script is skipped, and it is stored as null further down.
                if (string.IsNullOrWhiteSpace(texto)) continue;
                // TokenSql takes the name after '@': a letter or underscore, then letters, digits
                // or underscores. For example, "@Nro_1" gives "Nro_1".
                var tokens = TokenSql.Matches(texto).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var huerfanos = tokens.Where(t => !parametros.Contains(t)).ToList();
                if (huerfanos.Count > 0) return (null, null, $"En el SQL{etapa} del botón «{nombre}», cada @TOKEN tiene que ser una columna del " +
                    $"informe o una entrada. No son ninguna: {string.Join(", ", huerfanos)}.");
                // Every token is handed to the prepare call along with the text. A non-null result
                // is the database's own message, and it is returned to the model unchanged.
                string mensaje = await exportaciones.PrepararSentenciaAccionAsync(alias, texto.Trim(), tokens);
                if (mensaje != null) return (null, null, $"El SQL{etapa} del botón «{nombre}» no compila contra esta base: {mensaje}");
            }
            normalizadas.Add(new InformeAccionDTO
            {
                Nombre = nombre,
                Sql = sql,
                SqlPrevio = string.IsNullOrWhiteSpace(accion.SqlPrevio) ? null : accion.SqlPrevio.Trim(),
                SqlFinal = string.IsNullOrWhiteSpace(accion.SqlFinal) ? null : accion.SqlFinal.Trim()
            });
        }
        // Null actions stay null, meaning the request didn't touch the buttons. An empty list
        // means all buttons were asked for and cleared. Editables follow the same rule.
        return (acciones == null ? null : normalizadas, editables, null);
    }

    /// <summary>Cuelga de la cabecera los (hasta) 3 botones de acción y la lista de columnas editables; marca
    /// `conchk`/`ismodi` si hay algo cargado.</summary>
    private static void AplicarAcciones(ExportacionesModel cab, InformePropuestaDTO propuesta)
    {
        // A null list leaves the header's buttons as they were. An empty list clears all three
        // slots and sets Conchk to false.
        if (propuesta.Acciones != null)
        {
            var lista = propuesta.Acciones;
            // Each slot takes the action at that index when the list is long enough, otherwise
            // null, so a list of one action clears slots 2 and 3. All four fields of a slot are
            // overwritten together.
            cab.Parbt1 = Describir(Enumerable.Range(0, lista.Count).Any(i => i == 0) ? lista[0] : null); cab.Sqlbt1 = Enumerable.Range(0, lista.Count).Any(i => i == 0) ? lista[0]?.Sql : null; cab.Presql1 = Enumerable.Range(0, lista.Count).Any(i => i == 0) ? lista[0]?.SqlPrevio : null; cab.Possql1 = Enumerable.Range(0, lista.Count).Any(i => i == 0) ? lista[0]?.SqlFinal : null;
            cab.Parbt2 = Describir(Enumerable.Range(0, lista.Count).Any(i => i == 1) ? lista[1] : null); cab.Sqlbt2 = Enumerable.Range(0, lista.Count).Any(i => i == 1) ? lista[1]?.Sql : null; cab.Presql2 = Enumerable.Range(0, lista.Count).Any(i => i == 1) ? lista[1]?.SqlPrevio : null; cab.Possql2 = Enumerable.Range(0, lista.Count).Any(i => i == 1) ? lista[1]?.SqlFinal : null;
            cab.Parbt3 = Describir(Enumerable.Range(0, lista.Count).Any(i => i == 2) ? lista[2] : null); cab.Sqlbt3 = Enumerable.Range(0, lista.Count).Any(i => i == 2) ? lista[2]?.Sql : null; cab.Presql3 = Enumerable.Range(0, lista.Count).Any(i => i == 2) ? lista[2]?.SqlPrevio : null; cab.Possql3 = Enumerable.Range(0, lista.Count).Any(i => i == 2) ? lista[2]?.SqlFinal : null;
            cab.Conchk = lista.Count > 0;
        }
        // Null keeps the current editable columns. An empty list turns Ismodi off and clears
        // Edicam.
        if (propuesta.ColumnasEditables != null)
        {
            cab.Ismodi = propuesta.ColumnasEditables.Count > 0;
            cab.Edicam = propuesta.ColumnasEditables.Count > 0 ? string.Join(",", propuesta.ColumnasEditables) : null;
        }

        static string? Describir(InformeAccionDTO? accion) => accion != null ? "nombre=" + accion.Nombre : null;
    }

    /// <summary>Tokens <c>@XX</c> del SQL que no son ninguna de las entradas.</summary>
    private static List<string> TokensHuerfanos(string sql, IReadOnlyList<EntradaExportacionDTO> entradas)
    {
        HashSet<string> keys = (entradas ?? Array.Empty<EntradaExportacionDTO>()).Select(e => e.Key).Where(k => !string.IsNullOrWhiteSpace(k)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return TokenSql.Matches(sql).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).Where(t => !keys.Contains(t)).ToList();
    }

    /// <summary>Si el pedido apunta a un informe legal (el Libro IVA Digital, las SICORE, SIFERE, la posición de IVA, el
    /// ajuste por inflación, las percepciones de IIBB…), da el mensaje de derivación a soporte, porque ésos no se arman
    /// desde el chat.</summary>
    private static string? DetectarPackLegal(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // Only lower-casing is applied here, not accent removal, which is why PackLegal lists each
        // mark both with and without accents. The first mark found decides the label.
        string normalizado = texto.ToLowerInvariant();
        foreach ((string marca, string etiqueta) in PackLegal)
            if (normalizado.Contains(marca, StringComparison.Ordinal))
                return $"Los informes legales ({etiqueta}) no se arman desde el chat: los prepara una persona del equipo de soporte de Sabio, porque cada régimen tiene muchas versiones distintas y hay que ajustarlo a esta empresa. Decíselo así al usuario (sin decir «pack legal») y ofrecé pedírselo a soporte. No armes nada.";
        return null;
    }

    /// <summary>El <c>nroexportacion</c> suelto de la cadena <c>parame</c> de un botón; <c>null</c> si no está.</summary>
    private static int? ParsearNroExportacion(string? parame)
    {
        if (string.IsNullOrWhiteSpace(parame)) return null;
        // Parts without '=' or with an empty key are skipped. The first "nroexportacion" whose
        // value parses as an int wins. For example, "nombre=X, nroexportacion=12" gives 12.
        foreach (var parte in parame.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int igual = parte.IndexOf('=');
            if (igual <= 0) continue;
            if (parte[..igual].Trim().Equals("nroexportacion", StringComparison.OrdinalIgnoreCase) && int.TryParse(parte[(igual + 1)..].Trim(), out int nro)) return nro;
        }
        return null;
    }

    /// <summary>Tokens útiles del pedido (se parte en signos y comillas, se quitan las tildes y las palabras vacías).</summary>
    private static List<string> Tokenizar(string? pedido)
    {
        // Tokens shorter than 3 characters and stop words are removed after accents are stripped,
        // so PalabrasSinPeso has to be written lower-case and without accents.
        return SinTildes(pedido ?? string.Empty).Split(new[] { ' ', ',', ';', '.', ':', '/', '-', '_', '«', '»', '"', '(', ')' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => t.Length >= 3 && !PalabrasSinPeso.Contains(t)).Distinct().ToList();
    }

    /// <summary>Puntaje: por cada token, el nombre vale 3, la descripción 2 y el texto del listado 3.</summary>
    private static int Puntuar(IReadOnlyList<string> tokens, string? nombre, string? descri, string? label)
    {
        // With no useful tokens every report scores 1, so none is filtered out. PuntuarSql returns
        // 0 in the same case.
        if (tokens.Count == 0) return 1;
        string n = SinTildes(nombre ?? string.Empty), d = SinTildes(descri ?? string.Empty), l = SinTildes(label ?? string.Empty);
        int puntaje = 0;
        foreach (var t in tokens)
        {
            // Each token adds at most 3+2+3 = 8. For example, with two tokens, where both hit the
            // name and one also hits the description, the score is 3+3+2 = 8. Matching is
            // substring-based, so "vent" also hits "ventas".
            if (n.Contains(t, StringComparison.Ordinal)) puntaje += 3;
            if (d.Contains(t, StringComparison.Ordinal)) puntaje += 2;
            if (l.Contains(t, StringComparison.Ordinal)) puntaje += 3;
        }
        return puntaje;
    }

    /// <summary>Puntaje a nivel de las consultas: cuántos tokens aparecen en el SQL del informe.</summary>
    private static int PuntuarSql(IReadOnlyList<string> tokens, string? sql)
    {
        if (tokens.Count == 0) return 0;
        string s = SinTildes(sql ?? string.Empty);
        return tokens.Count(t => s.Contains(t, StringComparison.Ordinal));
    }

    /// <summary>Pasa a minúscula y le saca los acentos ("compañía" → "compania").</summary>
    private static string SinTildes(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        // FormD splits a letter from its accent so the accent can be dropped as a NonSpacingMark.
        // FormC then recomposes anything left; 'ñ' also loses its tilde.
        string tildado = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        foreach (char c in tildado)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string Recortar(string texto, int max)
    {
        string recortado = (texto ?? string.Empty).Trim();
        return recortado.Length > max ? recortado[..max] : recortado;
    }

    /// <summary>Las rutas «Grupo › Carpeta › …» de cada nodo activo del menú de informes.</summary>
    private static async Task<Dictionary<string, string>> CargarRutasAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Sólo las entradas activas del menú.
        var filas = await db.Arbol.AsNoTracking()
            .Where(m => m.Activo == null || m.Activo == true)
            .Select(m => new { Id = m.Codigo, m.Label, Parent = m.Padre })
            .ToListAsync(ct);
        // A null label or parent becomes an empty string. An empty parent marks a root.
        return RutasDeArbol(filas.Select(m => ValueTuple.Create(m.Id, m.Label ?? string.Empty, m.Parent ?? string.Empty)));
    }

    /// <summary>Mapea cada nodo del menú a su ruta «Grupo › Carpeta › …», subiendo por los padres (un nodo ya visto corta
    /// la subida); las etiquetas vacías o de sólo '/' no entran en la ruta.</summary>
    private static Dictionary<string, string> RutasDeArbol(IEnumerable<(string Id, string Label, string Parent)> arbol)
    {
        var porId = new Dictionary<string, (string Label, string Parent)>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in arbol)
            if (!string.IsNullOrWhiteSpace(n.Id)) porId[n.Id.Trim()] = (n.Label, n.Parent);
        var rutas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in porId.Keys)
        {
            var partes = new List<string>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The loop climbs from a node to its parents until the id is empty, was already
            // visited on this climb, or isn't in the menu. The visited set stops a cycle such as
            // A→B→A from looping forever, and an unknown parent simply ends the path there.
            for (var actual = id; actual.Length > 0 && vistos.Add(actual) && porId.TryGetValue(actual, out var nodo); actual = (nodo.Parent ?? string.Empty).Trim())
            {
                var etiqueta = (nodo.Label ?? string.Empty).Trim();
                // Labels made only of '/' are not added to the path, but the climb still continues
                // through that node.
                if (etiqueta.Trim('/').Length > 0) partes.Add(etiqueta);
            }
            partes.Reverse();
            // Nodes whose whole path is empty get no entry.
            if (partes.Count > 0) rutas[id] = string.Join(" › ", partes);
        }
        return rutas;
    }

    private static readonly Regex TokenSql = new("@([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Los informes «pack legal», que el chat deriva a soporte: el texto (en minúscula, con y sin tildes) que
    /// delata el pedido y la etiqueta que da el mensaje.</summary>
    private static readonly (string Marca, string Etiqueta)[] PackLegal =
    {
        ("libro iva digital", "Libro IVA Digital"), ("libro iva", "Libro IVA Digital"), ("rg 3685", "RG 3685"), ("rg3685", "RG 3685"),
        ("sicore", "SICORE"), ("sifere", "SIFERE"), ("posicion de iva", "Posición de IVA"), ("posición de iva", "Posición de IVA"),
        ("ajuste por inflacion", "Ajuste por Inflación"), ("ajuste por inflación", "Ajuste por Inflación"), ("percepcion iibb", "Percepciones IIBB"), ("percepción iibb", "Percepciones IIBB"), ("percepciones iibb", "Percepciones IIBB"),
    };

    // Palabras que no pesan al buscar informes.
    private static readonly HashSet<string> PalabrasSinPeso = new HashSet<string>(StringComparer.Ordinal)
    {
        "del", "las", "los", "una", "uno", "unos", "unas", "para", "por", "con", "que", "este", "esta", "ese", "esa", "sus", "informe", "informes", "reporte", "reportes",
    };
}
