/*
 * Reads an uploaded price-list workbook into cell grids, turns it into supplier code and price
 * rows, and proposes where the rows missing from the catalogue should be created. AbrirSeguro
 * wraps Abrir, which copies each worksheet into Celda arrays. A header row is read either as
 * repeated code/price column pairs (ContarPares, LeerPares) or as a table whose code and price
 * columns TryTabla picks, with LeerTabla collecting the rows. Header tests compare against the
 * normalized text ArmarCelda stores. ArmarNuevosAsync works on an already classified proposal: it
 * flags new rows whose supplier code is already loaded and builds one group per line with a
 * suggested subrubro and template article.
 */
using Comunes;
using OfficeOpenXml;
using QuataTia.DTOs;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using Serilog;
using System.Globalization;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    /// <summary>
    /// Counts header pairs laid out as code column then price column at even/odd positions, e.g.
    /// ["CODIGO","PRECIO","CODIGO","PRECIO"] gives 2; a trailing odd column is never tested.
    /// </summary>
    private static int ContarPares(Celda[] fila)
    {
        var n = 0;
        for (var i = 0; i + 1 < fila.Length; i += 2)
            if (EsCodigo(fila[i].Texto) && EsPrecio(fila[i + 1].Texto)) n++;
        return n;
    }

    /// <summary>
    /// Picks the code and price columns of a header row; fails when either is missing or both land
    /// on the same column, and the titles are only set on success.
    /// </summary>
    private static bool TryTabla(Celda[] fila, ListaPreciosPedido? pedido, out int colCod, out int colPre, out string titCod, out string titPre)
    {
        colCod = -1;
        colPre = -1;
        titCod = "";
        titPre = "";

        // An absent request gives empty strings here, which turns off the requested-name branches
        // below.
        var pedidoCod = Normalizar(pedido?.ColumnaCodigo);
        var pedidoPre = Normalizar(pedido?.ColumnaPrecio);
        var pideSugerido = pedidoPre.Contains("SUGERIDO", StringComparison.Ordinal);
        var campo = (pedido?.CampoDestino ?? "").Trim().ToUpperInvariant();

        int referencia = -1, exacto = -1, otroCodigo = -1;
        int preIgual = -1, preLista = -1, preNoSugerido = -1, preCualquiera = -1;
        int lista = -1, otroPrecio = -1, costo = -1, sinCosto = -1;

        for (var c = 0; c < fila.Length; c++)
        {
            var texto = fila[c].Texto;
            if (texto.Length == 0) continue;

            // The requested code column wins over every other code header, and the last matching
            // column is kept; the code and price tests run independently on every cell.
            if (pedidoCod.Length > 0 && texto.Contains(pedidoCod, StringComparison.Ordinal))
                colCod = c;
            else if (texto.Contains("REFERENCIA", StringComparison.Ordinal))
            {
                // Only the first REFERENCIA header counts, and only if EsReferenciaDeOrigen
                // rejects it.
                if (referencia < 0 && !EsReferenciaDeOrigen(texto)) referencia = c;
            }
            else if (texto is "ART" or "CODIGO")
                exacto = c;
            else if (EsCodigo(texto))
                otroCodigo = c;

            var sugerido = texto.Contains("SUGERIDO", StringComparison.Ordinal);
            // A column matching the requested price name skips the generic price checks below, so
            // it never counts as lista, costo or otroPrecio.
            if (pedidoPre.Length > 0 && texto.Contains(pedidoPre, StringComparison.Ordinal))
            {
                if (texto == pedidoPre && preIgual < 0) preIgual = c;
                if (preCualquiera < 0) preCualquiera = c;
                // SUGERIDO columns are kept out of the preferred picks unless the requested name
                // itself asks for SUGERIDO; they still count for preIgual and preCualquiera.
                if (!sugerido || pideSugerido)
                {
                    if (preNoSugerido < 0) preNoSugerido = c;
                    if (preLista < 0 && texto.Contains("LISTA", StringComparison.Ordinal)) preLista = c;
                }
            }
            else if (EsPrecio(texto) && !sugerido)
            {
                // The first COSTO column is remembered even when it also says LISTA; sinCosto
                // holds the first price header that is neither cost nor LISTA.
                var esCosto = texto.Contains("COSTO", StringComparison.Ordinal) || texto == "COSREP";
                if (esCosto && costo < 0) costo = c;
                if (texto.Contains("LISTA", StringComparison.Ordinal))
                    lista = c;
                else
                {
                    if (otroPrecio < 0) otroPrecio = c;
                    if (!esCosto && sinCosto < 0) sinCosto = c;
                }
            }
        }

        // Fallback order when nothing was requested: first REFERENCIA, then last exact ART/CODIGO,
        // then last other code header.
        if (colCod < 0)
            colCod = referencia >= 0 ? referencia : exacto >= 0 ? exacto : otroCodigo;

        // A requested name beats the target field. Example with headers CODIGO, DESCRIPCION,
        // PRECIO COSTO, PRECIO LISTA and no request: COSREP picks column 2 (costo), PRELIS picks
        // column 3 (lista).
        var pedida = preIgual >= 0 ? preIgual : preLista >= 0 ? preLista : preNoSugerido >= 0 ? preNoSugerido : preCualquiera;
        var porCampo = campo switch
        {
            "COSREP" when costo >= 0 => costo,
            "PRELIS" when lista >= 0 => lista,
            "PRELIS" when sinCosto >= 0 => sinCosto,
            _ => lista >= 0 ? lista : otroPrecio
        };
        colPre = pedida >= 0 ? pedida : porCampo;

        if (colCod < 0 || colPre < 0 || colPre == colCod) return false;

        titCod = fila[colCod].Texto;
        titPre = fila[colPre].Texto;
        return true;
    }

    /// <summary>
    /// Every data row below the header is scanned as code/price pairs, so one row can yield several
    /// prices.
    /// </summary>
    private static List<FilaOrigen> LeerPares(HojaExcel hoja, int header)
    {
        var filas = new List<FilaOrigen>();
        for (var r = header + 1; r < hoja.Filas.Count; r++)
        {
            var fila = hoja.Filas[r];
            for (var c = 0; c + 1 < fila.Length; c += 2)
            {
                var codigo = CodigoDe(fila[c]);
                // A pair is skipped unless the code is non-empty and the next cell holds a number.
                if (codigo.Length == 0 || fila[c + 1].Numero is not decimal precio) continue;
                filas.Add(new FilaOrigen(codigo, precio, null, null, null));
            }
        }
        return filas;
    }

    /// <summary>
    /// Reads one code and price per row from the columns TryTabla chose, plus the optional columns
    /// in extra.
    /// </summary>
    private static List<FilaOrigen> LeerTabla(HojaExcel hoja, int header, int colCod, int colPre, ColumnasAparte extra)
    {
        var filas = new List<FilaOrigen>();
        for (var r = header + 1; r < hoja.Filas.Count; r++)
        {
            var fila = hoja.Filas[r];
            // Rows too short for either chosen column are skipped.
            if (colCod >= fila.Length || colPre >= fila.Length) continue;

            var codigo = CodigoDe(fila[colCod]);
            if (codigo.Length == 0 || fila[colPre].Numero is not decimal precio) continue;

            // The optional columns are read only when they fit in the row; blank values become
            // null through Vacio.
            string? anterior = extra.Anterior is int a && a < fila.Length ? Vacio(CodigoDe(fila[a])) : null;
            var texto = TextoDe(fila, extra.Textos);
            string? crudo = extra.Linea is int l && l < fila.Length ? Vacio(CrudoDe(fila[l])) : null;

            filas.Add(new FilaOrigen(codigo, precio, anterior, texto, crudo));
        }
        return filas;
    }

    /// <summary>
    /// On failure returns null with a user-facing message and logs the exception; cancellation is
    /// not caught and still propagates.
    /// </summary>
    private static List<HojaExcel>? AbrirSeguro(byte[] bytes, string nombreArchivo, out string? error)
    {
        error = null;
        try
        {
            return Abrir(bytes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "No se pudo abrir el Excel de la lista {Archivo}", nombreArchivo);
            error = "No pude abrir " + nombreArchivo + ": puede estar dañado, protegido con clave o no ser un .xlsx. Pedile el archivo original.";
            return null;
        }
    }

    /// <summary>
    /// Each worksheet becomes a grid of at most 8000 rows and LargoSubrubro columns, and every row
    /// in a sheet has the same length.
    /// </summary>
    private static List<HojaExcel> Abrir(byte[] bytes)
    {
        ExcelPackage.LicenseContext = LicenseContext.Commercial;
        using var ms = new MemoryStream(bytes);
        using var paquete = new ExcelPackage(ms);

        var hojas = new List<HojaExcel>();
        foreach (var ws in paquete.Workbook.Worksheets)
        {
            // A sheet with no Dimension yields zero rows.
            var filas = Math.Min(ws.Dimension?.End.Row ?? 0, 8000);
            var columnas = Math.Min(ws.Dimension?.End.Column ?? 0, LargoSubrubro);
            var grilla = new List<Celda[]>(filas);
            for (var r = 1; r <= filas; r++)
            {
                var fila = new Celda[columnas];
                for (var c = 1; c <= columnas; c++)
                    fila[c - 1] = LeerCelda(ws.Cells[r, c].Value);
                grilla.Add(fila);
            }
            hojas.Add(new HojaExcel(ws.Name ?? "", grilla));
        }
        return hojas;
    }

    /// <summary>
    /// Numbers become cells with a value and display text but no raw text; blanks, dates and
    /// doubles that cannot fit a decimal become empty cells.
    /// </summary>
    private static Celda LeerCelda(object? valor) => valor switch
    {
        null => new Celda("", null, false, ""),
        double d when double.IsFinite(d) && Math.Abs(d) < 7.9e27 => new Celda(TextoNumero((decimal)d), (decimal)d, false, ""),
        double => new Celda("", null, false, ""),
        decimal d => new Celda(TextoNumero(d), d, false, ""),
        int i => new Celda(i.ToString(CultureInfo.InvariantCulture), i, false, ""),
        long l => new Celda(l.ToString(CultureInfo.InvariantCulture), l, false, ""),
        _ when valor is DateTime => new Celda("", null, false, ""),
        _ => ArmarCelda(valor)
    };

    /// <summary>
    /// Text cells keep the trimmed raw string, store the normalized form as Texto, and get a number
    /// only if ImportacionesFormula.TryParse accepts the raw text.
    /// </summary>
    private static Celda ArmarCelda(object valor)
    {
        var crudo = Convert.ToString(valor, EsAr)?.Trim() ?? "";
        return new Celda(
            Normalizar(crudo),
            ImportacionesFormula.TryParse(crudo, out var n) ? n : null,
            true,
            crudo);
    }

    /// <summary>
    /// Whole non-negative numbers below 1e12 in numeric cells become plain digit codes, so 1234.0
    /// gives "1234"; any other cell gives its trimmed normalized text.
    /// </summary>
    private static string CodigoDe(Celda celda)
    {
        if (!celda.EsTexto && celda.Numero is decimal n && n == decimal.Truncate(n)
            && n >= 0 && n < 1_000_000_000_000m)
            return decimal.Truncate(n).ToString(CultureInfo.InvariantCulture);
        return celda.Texto.Trim();
    }

    /// <summary>
    /// Whole values drop the fractional part and use invariant digits; other values are formatted
    /// with the EsAr culture.
    /// </summary>
    private static string TextoNumero(decimal valor) => valor == decimal.Truncate(valor)
        ? decimal.Truncate(valor).ToString(CultureInfo.InvariantCulture)
        : valor.ToString(EsAr);

    /// <summary>
    /// Header tests on normalized text; a header can pass both EsCodigo and EsPrecio.
    /// </summary>
    private static bool EsCodigo(string normalizado) =>
        normalizado is "ART" or "COD" or "CODIGO" or "REF" or "REFERENCIA"
        || normalizado.Contains("REFERENCIA", StringComparison.Ordinal)
        || normalizado.StartsWith("CODIGO", StringComparison.Ordinal);

    private static bool EsPrecio(string normalizado) =>
        normalizado.Contains("PRECIO", StringComparison.Ordinal)
        || normalizado.Contains("COSTO", StringComparison.Ordinal)
        || normalizado is "COSREP" or "PRELIS" or "LISTA" or "PVP";

    private static string Normalizar(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? "" : ImportacionesMapeo.Normalizar(texto);

    /// <summary>
    /// Returns the error message, or null when the trimmed, upper-cased field is in Campos.
    /// </summary>
    private static string? ValidarCampo(string? campo) =>
        string.IsNullOrWhiteSpace(campo) || !Campos.Contains(campo.Trim().ToUpperInvariant())
            ? "campoDestino tiene que ser COSREP, PRELIS, BONIFI o PORUTI."
            : null;

    /// <summary>
    /// Any field other than PRELIS, BONIFI or PORUTI reads Cosrep.
    /// </summary>
    private static decimal? Valor(ArticuloLite art, string campo) => campo.ToUpperInvariant() switch
    {
        "PRELIS" => art.Prelis,
        "BONIFI" => art.Bonifi,
        "PORUTI" => art.Poruti,
        _ => art.Cosrep
    };

    private static string? Vacio(string? texto)
    {
        var limpio = (texto ?? "").Trim();
        return limpio.Length == 0 ? null : limpio;
    }

    /// <summary>
    /// Any other field name is labelled as costo de reposición, matching the default in Valor.
    /// </summary>
    private static string Etiqueta(string campo) => campo.ToUpperInvariant() switch
    {
        "PRELIS" => "precio de lista",
        "BONIFI" => "bonificación",
        "PORUTI" => "utilidad",
        _ => "costo de reposición"
    };

    /// <summary>
    /// Rows with a blank line share the SinLinea group.
    /// </summary>
    private static string GrupoDe(string? linea) =>
        string.IsNullOrWhiteSpace(linea) ? SinLinea : linea.Trim();

    // The catalogue articles whose code under this key is the row's supplier code.
    private static IEnumerable<ArticuloLite> CoincidenciasPorClave(Catalogo catalogo, ListaPreciosFilaDTO fila, string clave) =>
        catalogo.Indice(clave).TryGetValue(fila.CodigoProveedor.Trim(), out var arts) ? arts : [];

    // The row's line with the one article its internal code names (null when none or several).
    private static (string Linea, ArticuloLite? Art) ArticuloConLinea(Catalogo catalogo, ListaPreciosFilaDTO fila) =>
        (GrupoDe(fila.Linea), fila.CodigoInterno != null && catalogo.Codigo.TryGetValue(fila.CodigoInterno.Trim(), out var arts) && arts.Count == 1 ? arts[0] : null);

    /// <summary>
    /// Grupos is always replaced, and stays an empty list when no row has Estado "no_esta".
    /// </summary>
    private static async Task ArmarNuevosAsync(SabioDbContext.SabioDbContext db, ListaPreciosPropuestaDTO dto, Catalogo catalogo, CancellationToken ct)
    {
        dto.Grupos = new List<ListaPreciosGrupoDTO>();

        var nuevos = dto.Filas.Where(f => f.Estado == "no_esta").ToList();
        if (nuevos.Count == 0) return;

        foreach (var fila in nuevos)
        {
            // A new row whose supplier code is found under any key in ClavesCodigo is excluded and
            // told which article (and rubro, if named) already has it; it still stays in nuevos
            // for grouping.
            var cargados = ClavesCodigo
                .SelectMany(clave => CoincidenciasPorClave(catalogo, fila, clave))
                .DistinctBy(a => a.Codigo)
                .ToList();
            if (cargados.Count > 0)
            {
                fila.Problema = YaCargado + cargados[0].Codigo
                    + (string.IsNullOrWhiteSpace(cargados[0].RubroNombre) ? "" : " en " + cargados[0].RubroNombre.Trim());
                fila.Incluida = false;
            }
        }

        // Known rows whose internal code names exactly one article give the line-to-subrubro
        // evidence.
        var conocidos = dto.Filas
            .Where(f => f.Estado is "cambia" or "igual")
            .Select(f => ArticuloConLinea(catalogo, f))
            .Where(x => x.Art != null)
            .Select(x => (Linea: x.Linea, Art: x.Art!))
            .ToList();

        // The subrubro most common among all known rows is the fallback for lines with no
        // evidence; on a tie the first group met wins, since LINQ ordering is stable.
        var subrubroGeneral = conocidos
            .GroupBy(x => x.Art.Subrub)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();

        // Larger line groups are built first.
        foreach (var grupo in nuevos.GroupBy(f => GrupoDe(f.Linea)).OrderByDescending(g => g.Count()))
        {
            var deLinea = conocidos.Where(x => x.Linea == grupo.Key).ToList();
            var subrubro = deLinea
                .GroupBy(x => x.Art.Subrub)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault() ?? subrubroGeneral;

            // The rubro starts as the proposal's rubro, else the first rubro in scope, else null;
            // a template article may override it below.
            var nuevoGrupo = new ListaPreciosGrupoDTO
            {
                Linea = grupo.Key,
                Cantidad = grupo.Count(),
                RubroNumero = dto.RubroNumero ?? (dto.Alcance.Rubros.Count > 0 ? dto.Alcance.Rubros[0] : (short?)null)
            };

            if (subrubro != null)
            {
                var molde = Parecido(subrubro.Select(x => x.Art), grupo.First().CodigoProveedor);
                nuevoGrupo.SubrubroNumero = subrubro.Key;
                nuevoGrupo.RubroNumero = molde.Rubro ?? nuevoGrupo.RubroNumero;
                nuevoGrupo.Subrubro = (molde.SubrubroNombre ?? subrubro.Key.ToString(CultureInfo.InvariantCulture)).Trim();
                nuevoGrupo.Molde = molde.Codigo.Trim();
                nuevoGrupo.PrefijoCodigo = PrefijoDe(catalogo, subrubro.Key);
                // Example: 5 known rows of the line, 3 of them in the chosen subrubro, give "5 de
                // esta línea ya estaban cargados; 3 en ..."; when all 5 match, only " en " is
                // used. When the general fallback was used, deLinea is empty and the second
                // message applies.
                nuevoGrupo.Sugerencia = deLinea.Count > 0
                    ? deLinea.Count + (deLinea.Count == 1 ? " de esta línea ya estaba cargado" : " de esta línea ya estaban cargados")
                      + (subrubro.Count() == deLinea.Count ? " en " : "; " + subrubro.Count() + " en ")
                      + nuevoGrupo.Subrubro + ". El resto de la ficha lo copio de " + nuevoGrupo.Molde + ", el de código más parecido."
                    : "Ningún artículo de esta línea estaba cargado: te propongo " + nuevoGrupo.Subrubro + ", donde más cayó la lista. Si no va, elegí otro subrubro o creá uno.";
            }
            else
            {
                // With no subrubro evidence at all, the group asks for a new subrubro named from
                // the line.
                nuevoGrupo.SubrubroNuevo = true;
                nuevoGrupo.Subrubro = NombreSubrubro(grupo.Key);
                nuevoGrupo.Sugerencia = "No encontré un artículo parecido: elegí de cuál se copian marca, modelo, perfil y unidad.";
            }

            dto.Grupos.Add(nuevoGrupo);
        }

        // Family suggestions run after every group is built, then the groups' template data and
        // the prefixed codes, and the rows are completed last.
        SugerirPorFamilia(dto, catalogo);
        await CompletarGruposAsync(db, dto, ct);
        await CompletarNuevosAsync(db, dto, ct);
    }
}
