/*
 * Part of the supplier price-list import. It records a title and origin data on the version that
 * holds newly created articles. It fills a new article form from a list row and recalculates its
 * prices. It creates or reuses subrubros while holding a lock, picks the extra text columns from a
 * header row, and joins list codes to catalog articles. For each distinct code, Unir tries an
 * exact match on any key, then the code without its trailing letter, then the row's previous code,
 * then the tail of the internal code. Codes still unmatched go to prefix and description matching,
 * and non-exact matches are counted as equivalence labels.
 */
using System.Text.RegularExpressions;
using Comunes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    // Titula la versión de las altas y completa los datos de origen que todavía no tenga.
    private async Task TitularAltasAsync(string alias, int numero, ListaPreciosPropuestaDTO dto,
        CreacionNuevos r, CancellationToken ct)
    {
        // Any failure other than cancellation is logged as a warning and swallowed, so a title
        // that cannot be written never fails the import.
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var version = await db.Versiones.FirstOrDefaultAsync(v => v.Numero == numero, ct);
            // If no version has this number, nothing is changed or saved.
            if (version == null) return;
            var titulo = TituloAltas(dto, r.Creados, r.Tablas);
            // The title is cut to 120 characters, so a 150-character title keeps only its first
            // 120.
            version.Titulo = titulo.Length <= 120 ? titulo : titulo[..120];
            // The ??= assignments fill only origin fields that are still null and leave values
            // already set on the version.
            version.Borrador ??= dto.Id;
            version.Numimp ??= dto.ImportacionNumero;
            // A blank provider stays null, and one longer than LargoSubrubro is cut to that
            // length.
            version.Proveed ??= string.IsNullOrWhiteSpace(dto.Proveedor)
                ? null
                : dto.Proveedor.Length <= LargoSubrubro
                    ? dto.Proveedor
                    : dto.Proveedor[..LargoSubrubro];
            version.Rubro ??= dto.RubroNumero;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            MyLogger.logger.Warning(e, "No se pudo titular la versión de altas {Numero}", numero);
        }
    }

    private void PonerNuevo(ArticuloABMFichaDTO ficha, ListaPreciosFilaDTO fila,
        ListaPreciosGrupoDTO grupo, string campo)
    {
        // A null row text becomes an empty description, and the description is cut to 250
        // characters.
        var nombre = (fila.TextoArchivo ?? "").Trim();
        ficha.Descri = nombre.Length <= 250 ? nombre : nombre[..250];
        var codigo = fila.CodigoProveedor.Trim().ToUpperInvariant();
        // A code longer than LargoCodigo is not shortened; the short code is left null instead.
        ficha.Codabr = codigo.Length <= LargoCodigo ? codigo : null;
        ficha.Codbar = null;
        // The row's own subrubro wins. Otherwise the group's is used, and Nullable.Value throws
        // InvalidOperationException if the group has none.
        ficha.Subrub = fila.SubrubroAlta ?? grupo.SubrubroNumero!.Value;
        // Los datos del molde que faltan y traen número pasan a la ficha.
        foreach (var d in grupo.DatosMolde!.Where(d => d.Falta && d.Numero is > 0))
        {
            // The filter above guarantees a positive number. Every field except UBICAC takes it as
            // a short, and fields with other names are ignored.
            var n = d.Numero!.Value;
            switch (d.Campo)
            {
                case "UBICAC": ficha.Ubicac = n; break;
                case "PERFIL": ficha.Perfil = (short)n; break;
                case "UNIDAD": ficha.Unidad = (short)n; break;
                case "TIPPRO": ficha.Tippro = (short)n; break;
                case "PRESEN": ficha.Presen = (short)n; break;
                case "TIPMOV": ficha.Tipmov = (short)n; break;
            }
        }

        if (grupo.RubroNumero is short rubro) ficha.Rubro = rubro;
        // The row must carry a new value, or Value throws.
        var despues = fila.Despues!.Value;
        // The request starts from the form's current values, so the calculation changes only the
        // field named by campo.
        var req = new ArticuloABMCalculoPreciosRequestDTO
        {
            Cosrep = ficha.Cosrep, Strbon = ficha.Strbon, Bonifi = ficha.Bonifi,
            Struti = ficha.Struti, Poruti = ficha.Poruti, Prelis = ficha.Prelis,
            Iva = ficha.Iva, Impint = ficha.Impint
        };
        // PRELIS also fixes the list price. BONIFI and PORUTI clear their string form together
        // with the new number. Any other name, COSREP included, sets the replacement cost.
        switch (campo)
        {
            case "PRELIS":
                req.Prelis = despues;
                req.FijarLista = true;
                break;
            case "BONIFI":
                req.Bonifi = despues;
                req.Strbon = null;
                break;
            case "PORUTI":
                req.Poruti = despues;
                req.Struti = null;
                break;
            default: // COSREP
                req.Cosrep = despues;
                break;
        }
        // All six price fields are taken back from the calculation; Iva and Impint keep the form's
        // values.
        var calc = _abm.CalcularPrecios(req);
        ficha.Cosrep = calc.Cosrep;
        ficha.Strbon = calc.Strbon;
        ficha.Bonifi = calc.Bonifi;
        ficha.Struti = calc.Struti;
        ficha.Poruti = calc.Poruti;
        ficha.Prelis = calc.Prelis;
    }

    private static async Task<short> CrearSubrubroAsync(SabioDbContext.SabioDbContext db,
        string nombre, short? rubro, VersionEnCurso version, CancellationToken ct)
    {
        // A subrubro is never created without a rubro; the method throws instead.
        if (rubro is not short nroRubro)
            throw new InvalidOperationException("El subrubro nuevo no tiene rubro.");
        // Una sola alta a la vez: dos concurrentes podrían tomar el mismo número.
        await PuertaDefinicion.WaitAsync(ct);
        // The finally block releases the gate even when a query, the save or cancellation throws.
        try
        {
            var limpio = nombre.Trim().ToUpperInvariant();
            // The stored name is trimmed again after the cut, so a cut that ends in a space still
            // compares equal to the saved name.
            var guardado = (limpio.Length <= LargoSubrubro ? limpio : limpio[..LargoSubrubro]).Trim();
            var existentes = await db.Subrubros_Art.AsNoTracking()
                .Where(s => s.Rubro == nroRubro).ToListAsync(ct);
            // Names are compared after cutting to the stored length, trimming and ignoring case. A list name that matches an
            // existing subrubro in the same rubro reuses its number instead of adding a duplicate.
            var igual = existentes.FirstOrDefault(s =>
                string.Equals((s.Nombre ?? "").Trim(), guardado, StringComparison.OrdinalIgnoreCase));
            // A matching name returns the existing number, and nothing is added or saved.
            if (igual != null) return igual.Numero;
            // The new number is one more than the highest subrubro number across all rubros. An
            // empty table gives 1.
            var numero = (short)((await db.Subrubros_Art.MaxAsync(s => (int?)s.Numero, ct) ?? 0) + 1);
            db.Subrubros_Art.Add(new Subrubros_ArtModel
            {
                Numero = numero,
                Nombre = limpio.Length <= LargoSubrubro ? limpio : limpio[..LargoSubrubro],
                Rubro = nroRubro,
                Comput = true
            });
            // The version is noted on the same context before the save that stores the new
            // subrubro.
            version.Anotar(db);
            await db.SaveChangesAsync(ct);
            return numero;
        }
        finally
        {
            PuertaDefinicion.Release();
        }
    }

    // Columnas de la fila fuera del código y el precio: la del código anterior, la de datos
    // (línea, familia, rubro, categoría) y hasta tres de texto.
    private static ColumnasAparte ColumnasExtra(Celda[] fila, int colCod, int colPre)
    {
        // Header texts are tested in order with ordinal, case-sensitive searches for uppercase
        // words. Each header lands in at most one role.
        int? colStock = null, colDatos = null;
        var desc = new List<int>();
        var notas = new List<int>();
        for (var i = 0; i < fila.Length; i++)
        {
            if (i == colCod || i == colPre) continue;
            var enc = fila[i].Texto;
            if (enc.Length == 0) continue;
            // Only the first header containing ANTERIOR becomes the previous-code column. Later
            // ones fall through to the remaining tests.
            if (colStock == null && enc.Contains("ANTERIOR", StringComparison.Ordinal))
            {
                colStock = i;
                continue;
            }
            if (colDatos == null && (enc.Contains("LINEA", StringComparison.Ordinal)
                                     || enc.Contains("FAMILIA", StringComparison.Ordinal)
                                     || enc.StartsWith("RUBRO", StringComparison.Ordinal)
                                     || enc.Contains("CATEGORIA", StringComparison.Ordinal)))
            {
                colDatos = i;
                continue;
            }
            // Headers that look like another price or code column are skipped and never used as
            // text.
            if (EsPrecio(enc) || EsCodigo(enc)) continue;
            if (enc.Contains("DESCRIP", StringComparison.Ordinal)
                || enc.Contains("NOMBRE", StringComparison.Ordinal)
                || enc.Contains("ARTICULO", StringComparison.Ordinal)) desc.Add(i);
            else if (enc.Contains("NOTA", StringComparison.Ordinal)
                     || enc.Contains("PRODUCTO", StringComparison.Ordinal)
                     || enc.Contains("APLICACION", StringComparison.Ordinal)
                     || enc.Contains("DETALLE", StringComparison.Ordinal)) notas.Add(i);
        }
        // Primero las columnas de descripción, después las de notas.
        return new ColumnasAparte(colStock, colDatos, desc.Concat(notas).Take(3).ToList());
    }

    private static string? TextoDe(Celda[] fila, List<int> columnas)
    {
        // Columns past the row's end are ignored, empty cells are dropped, and case-insensitive
        // duplicates keep their first spelling. For example, "Tornillo", "TORNILLO" and "M6" give
        // "Tornillo - M6".
        var textos = columnas.Where(c => c < fila.Length).Select(c => CrudoDe(fila[c]).Trim())
            .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (textos.Count == 0) return null;
        var texto = string.Join(" - ", textos).Replace('\n', ' ').Replace('\r', ' ');
        // Line breaks become spaces, and the joined text is cut to 250 characters with trailing
        // spaces trimmed.
        return texto.Length <= 250 ? texto : texto[..250].TrimEnd();
    }

    // El texto tal como venía en la celda cuando la celda es de texto.
    private static string CrudoDe(Celda celda)
        => celda.EsTexto ? celda.Crudo : celda.Texto;

    private static Uniones Unir(List<FilaOrigen> filas, Catalogo catalogo, string clave,
        short? rubro, string campo, decimal factor)
    {
        // The chosen key's index is searched first, then the others in ClavesCodigo order, so an
        // exact hit prefers the chosen key.
        var claves = new List<string> { clave };
        claves.AddRange(ClavesCodigo.Where(c => c != clave));
        var indices = claves.Select(c => (Clave: c, Mapa: catalogo.Indice(c))).ToList();
        var uniones = new Uniones();
        var cuenta = new Dictionary<string, int>(StringComparer.Ordinal);
        var queda = new List<FilaOrigen>();
        // A code repeated in the list is handled once, for its first row. Later rows with the same
        // code are neither joined nor left for the later passes.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fondo = PorFinDelInterno(catalogo, rubro);
        // Joins the code to its articles under the short reason the row shows, and counts the
        // longer one for the list of equivalences (an exact hit on the chosen key counts nothing).
        void Contar(string codigo, List<ArticuloLite> arts, string motivo, string? equivalencia)
        {
            uniones.PorCodigo[codigo] = new(arts, motivo);
            if (equivalencia != null) cuenta[equivalencia] = cuenta.GetValueOrDefault(equivalencia) + 1;
        }
        foreach (var f in filas)
        {
            var cod = f.Codigo.Trim().ToUpperInvariant();
            if (cod.Length == 0 || !vistos.Add(cod)) continue;
            // The exact search does not require a single article, so one code can join to several.
            var exacto = Buscar(indices, cod, false);
            if (exacto is { } desdeExacto)
            {
                // An exact hit on a key other than the chosen one is counted as an equivalence; a
                // hit on the chosen key counts nothing.
                var clavePor = !string.Equals(desdeExacto.Clave, clave, StringComparison.Ordinal)
                    ? "Por " + EtiquetaClave(desdeExacto.Clave) + ", donde no coincidía el " + EtiquetaClave(clave)
                    : null;
                Contar(cod, desdeExacto.Arts, EtiquetaClave(desdeExacto.Clave), clavePor);
                continue;
            }
            // For example, "1234A" is tried as "1234", and the match counts only if that code
            // leads to a single article.
            var sinFinal = SinLetraFinal(cod);
            if (sinFinal is { } anclaFinal && Buscar(indices, anclaFinal, true) is { } desdeFinal)
            {
                // The removed letter goes into the reason, for example "sin la A del final".
                var columnaFinal = cod[^1];
                Contar(cod, desdeFinal.Arts, "sin la " + columnaFinal + " del final",
                    "Sin la " + columnaFinal + " del final que agregó el proveedor");
                continue;
            }
            if (PorAnterior(indices, f.Anterior) is { } desdeAnterior)
            {
                Contar(cod, desdeAnterior.Arts, "código anterior de la lista",
                    "Por el código anterior que trae la lista");
                continue;
            }
            // The internal-code tail is used only when exactly one article ends with this code.
            if (fondo.TryGetValue(cod, out var fondoInterno) && fondoInterno.Count == 1)
            {
                Contar(cod, fondoInterno, "código interno",
                    "Por el código interno, que termina con el de la lista (el abreviado era otro)");
                continue;
            }
            queda.Add(f);
        }

        // The set holds every trimmed, uppercased code of the list, duplicates and empties
        // included, for the prefix pass.
        var todos = filas.Select(f => f.Codigo.Trim().ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        UnirPorPrefijo(queda, indices, uniones, cuenta, campo, factor, todos);
        UnirPorDescripcion(queda, catalogo, rubro, uniones, cuenta);
        // Equivalences are listed by count, highest first, each as its label followed by the count
        // formatted with EsAr, for example "label (12)".
        uniones.Equivalencias.AddRange(cuenta.OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key + " (" + kv.Value.ToString("#,0", EsAr) + ")"));
        return uniones;
    }

    // El primer índice que tenga el código; con único, sólo si lleva a un solo artículo.
    private static (string Clave, List<ArticuloLite> Arts)? Buscar(
        List<(string Clave, Dictionary<string, List<ArticuloLite>> Mapa)> indices, string codigo, bool unico)
    {
        foreach (var (claveIndice, mapa) in indices)
        {
            // Missing or empty entries move on to the next index.
            if (!mapa.TryGetValue(codigo, out var arts) || arts.Count == 0) continue;
            // Articles repeated in an index are reduced by code, ignoring case.
            var distintos = arts.DistinctBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase).ToList();
            // With unico, an ambiguous hit in the first index that has the code ends the search
            // with null. Later indexes are not tried.
            if (unico && distintos.Count != 1) return null;
            return (claveIndice, distintos);
        }
        return null;
    }

    // Los artículos del rubro por lo que queda de su código interno sin el subrubro de adelante.
    private static Dictionary<string, List<ArticuloLite>> PorFinDelInterno(Catalogo catalogo, short? rubro)
    {
        var porFin = new Dictionary<string, List<ArticuloLite>>(StringComparer.OrdinalIgnoreCase);
        // Articles listed under several codes are taken once, by their own code.
        foreach (var art in catalogo.Codigo.Values.SelectMany(v => v).DistinctBy(a => a.Codigo))
        {
            if (!catalogo.Entra(art, rubro)) continue;
            var codigo = art.Codigo.Trim().ToUpperInvariant();
            var adelante = RegexSubrubroAdelante().Match(codigo);
            // The code must start with the subrubro prefix and keep at least four characters after
            // it. For example, an 8-character code with a 3-character prefix is indexed by its
            // last 5 characters.
            if (!adelante.Success || codigo.Length - adelante.Length < 4) continue;
            var fin = codigo[adelante.Length..];
            if (!porFin.TryGetValue(fin, out var lista))
                porFin[fin] = lista = new List<ArticuloLite>();
            lista.Add(art);
        }
        return porFin;
    }

    // El código sin la letra final, cuando termina en dígito seguido de letra.
    private static string? SinLetraFinal(string codigo)
    {
        // For example, "123A" gives "123", while "12A" (length 3) and "ABCD" (no digit before the
        // letter) give null.
        if (codigo.Length <= 3 || !char.IsLetter(codigo[^1]) || !char.IsDigit(codigo[^2]))
            return null;
        return codigo[..^1];
    }

    private static (string Clave, List<ArticuloLite> Arts)? PorAnterior(
        List<(string Clave, Dictionary<string, List<ArticuloLite>> Mapa)> indices, string? anterior)
    {
        var limpio = (anterior ?? "").Trim().ToUpperInvariant();
        // A previous code shorter than three characters is not searched.
        if (limpio.Length < 3) return null;
        var candidatos = new List<string> { limpio };
        var sinNumeros = RegexNumerosAdelante().Replace(limpio, "");
        // The version with RegexNumerosAdelante's match removed is added only if it differs and
        // keeps at least three characters.
        if (sinNumeros.Length >= 3 && sinNumeros != limpio) candidatos.Add(sinNumeros);
        // The loop runs over a copy because it adds to candidatos. Each base candidate gains its
        // trailing-letter variant after all base candidates.
        foreach (var candidato in candidatos.ToList())
        {
            var sinFinal = SinLetraFinal(candidato);
            if (sinFinal != null) candidatos.Add(sinFinal);
        }
        foreach (var candidato in candidatos)
        {
            // Candidates are tried in order (full code, stripped code, then their trailing-letter
            // forms), and each must lead to a single article.
            if (Buscar(indices, candidato, true) is { } hallado) return hallado;
        }
        return null;
    }
}
