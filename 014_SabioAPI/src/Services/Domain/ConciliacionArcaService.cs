/*
 * Reconciles invoices exported from ARCA, as CSV or Excel, against the accounting movements in the
 * company database for a date range and direction. ConciliarAsync checks the caller's Alias claim
 * and the parameters, then reads the upload through LeerArchivo into normalized FilaArca rows. It
 * loads FilaSabio rows with LeerSabioAsync and hands both lists to Cruzar. Cruzar pairs rows on
 * voucher type code, point of sale and number, and fills the result DTO with rows missing on each
 * side and pairs whose total or CAE differ. Failures are reported through the DTO's Success and
 * Error fields instead of being thrown.
 */
using System.Globalization;
using System.Text;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public class ConciliacionArcaService : ServiceErrorBase, IConciliacionArcaService
{
    // Dos centavos de tolerancia para los totales: el decimal de ARCA a veces trae
    // 100.099999 donde Sabio guarda 100.10. Sin esto se listan como diferencia
    // por un error de redondeo que no es tal.
    static readonly decimal Tolerancia = .02m;

    // ARCA pone separador de miles con punto y decimal con coma. Lo parseamos
    // explícito en esa cultura en vez de depender de la del servidor.
    static readonly CultureInfo CulturaAr = CultureInfo.GetCultureInfo("es-AR");

    private ISabioDbContextFactory _sabioDbContextFactory;
    private IHttpContextAccessor _httpContextAccessor;

    public ConciliacionArcaService(ISabioDbContextFactory sabioDbContextFactory, IHttpContextAccessor httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    // Un renglón del archivo, ya normalizado para comparar.
    sealed record FilaArca(DateTime Fecha, short Tipo, int PuntoVenta, int Numero,
        string Cuit, string Denominacion, decimal Total, string Cae)
    {
        /// <summary>
        /// Matching key shared with FilaSabio.Clave: two rows pair when type code, point of sale
        /// and number are equal, whatever their CUIT, letter or date.
        /// </summary>
        public (short, int, int) Clave => (Tipo, PuntoVenta, Numero);
    }

    /// <summary>
    /// Local movement already mapped to the ARCA type code; Letra keeps the local letter for
    /// display and Compro the trimmed local voucher code.
    /// </summary>
    sealed record FilaSabio(DateTime Fecha, short Tipo, int PuntoVenta, int Numero, string Letra,
        string Cuit, string Denominacion, decimal Total, string Cae, string Compro)
    {
        public (short, int, int) Clave => (Tipo, PuntoVenta, Numero);
    }

    public async Task<ConciliacionArcaResultadoDTO> ConciliarAsync(Stream archivo, string nombreArchivo, DateTime fechaDesde, DateTime fechaHasta, short tipo)
    {
        var dto = new ConciliacionArcaResultadoDTO();

        // The Alias claim of the current user selects which company database CreateDbContext
        // opens, so without it nothing can be queried and the call ends as unauthorized.
        string? alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
        if (string.IsNullOrEmpty(alias))
        {
            dto.Success = false;
            dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return dto;
        }

        // 1 = emitidos, 2 = recibidos.
        if (tipo != 1 && tipo != 2)
        {
            dto.Success = false;
            dto.Error = CreateParameterError("Elegí ventas (emitidas) o compras (recibidas).");
            return dto;
        }

        if (fechaHasta.Date < fechaDesde.Date)
        {
            dto.Success = false;
            dto.Error = CreateParameterError("La fecha hasta no puede ser anterior a la fecha desde.");
            return dto;
        }

        List<FilaArca> arca;
        try
        {
            // Any exception from the CSV or workbook reader is logged and turned into a parameter
            // error, because a bad upload is a problem with the caller's input.
            arca = LeerArchivo(archivo, nombreArchivo);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConciliacionArcaService.LeerArchivo");
            dto.Success = false;
            dto.Error = CreateParameterError("No se pudo leer el archivo. Usá el CSV o Excel de Mis Comprobantes de ARCA.");
            return dto;
        }

        // An empty list also results when no header row containing "punto de venta" was found,
        // because every line before the header is skipped.
        if (arca.Count == 0)
        {
            dto.Success = false;
            dto.Error = CreateParameterError("El archivo no tiene comprobantes. Revisá que sea el de emitidos o recibidos.");
            return dto;
        }

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // El horario no le aporta al filtro, así que se compara por el día.
            DateTime desde = fechaDesde.Date;
            // The upper bound is exclusive and one day past the end date, so movements at any hour
            // of the last day are still included.
            DateTime hasta = fechaHasta.Date.AddDays(1);

            var sabio = await LeerSabioAsync(db, desde, hasta, tipo);

            Cruzar(dto, arca, sabio);
            return dto;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConciliacionArcaService.ConciliarAsync");
            dto.Success = false;
            dto.Error = CreateGenericError("No se pudo conciliar contra los comprobantes de Sabio.", null, 500);
            return dto;
        }
    }

    static async Task<List<FilaSabio>> LeerSabioAsync(SabioDbContext.SabioDbContext db, DateTime desde, DateTime hasta, short tipo)
    {
        // El prefijo del número en Sabio es el punto de venta (4) seguido del
        // número del comprobante (8), y la letra va al final de todo.
        var comprosIva = await db.Tbl_Compro_Iva.AsNoTracking()
            .Select(t => new { t.Codcom, t.Letra, t.Codigo })
            .ToListAsync();

        // Maps each local voucher code and letter, trimmed and upper-cased, to the ARCA type code
        // held in Codigo; if the table repeats a pair, the last row read wins.
        var mapaCompro = new Dictionary<(string codcom, string letra), short>();
        foreach (var c in comprosIva)
        {
            string codcom = (c.Codcom ?? "").Trim().ToUpperInvariant();
            string letra = (c.Letra ?? "").Trim().ToUpperInvariant();
            if (codcom.Length > 0 && letra.Length > 0)
                mapaCompro[(codcom, letra)] = c.Codigo;
        }

        // Loads only movements whose voucher Tipo equals the requested direction, inside the
        // half-open date range, with null Fecanu and a voucher number of at least 13 characters.
        var movimientos = await db.Movcontables.AsNoTracking()
            .Join(db.Comprobantes.AsNoTracking(),
                m => m.Compro,
                co => co.Codigo,
                (m, co) => new { m, co })
            .Where(x => x.co.Tipo == tipo
                && x.m.Fecha >= desde && x.m.Fecha < hasta
                && x.m.Fecanu == null
                && x.m.Nrocom != null && x.m.Nrocom.Length >= 13)
            .Select(x => new
            {
                x.m.Fecha,
                x.m.Compro,
                x.m.Nrocom,
                x.m.Cuit,
                x.m.Titula,
                x.m.Total,
                x.m.Nrocae
            })
            .ToListAsync();

        var filas = new List<FilaSabio>(movimientos.Count);
        foreach (var m in movimientos)
        {
            // The raw number may contain separators, so it is reduced to letters and digits and
            // checked again; e.g. "0001-00001234A" becomes "000100001234A", giving point of sale
            // 1, number 1234 and letter "A".
            string limpio = new string((m.Nrocom ?? "").Where(char.IsLetterOrDigit).ToArray());
            if (limpio.Length < 13)
                continue;

            if (!int.TryParse(limpio[..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int puntoVenta))
                continue;

            string letra = limpio.Substring(12, 1).ToUpperInvariant();
            if (!int.TryParse(limpio.Substring(4, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero))
                continue;

            // Rows whose code and letter have no entry in the map are dropped here, so they count
            // neither as matches nor as missing in ARCA.
            if (!mapaCompro.TryGetValue(((m.Compro ?? "").Trim().ToUpperInvariant(), letra), out short tipoComprobante))
                continue; // comprobante de Sabio que no tiene equivalente ARCA, no entra al cruce

            // Totals are stored as absolute values on both sides, so a sign difference alone never
            // counts as a total mismatch.
            filas.Add(new FilaSabio(
                m.Fecha,
                tipoComprobante,
                puntoVenta,
                numero,
                letra,
                SoloDigitos(m.Cuit),
                (m.Titula ?? "").Trim(),
                Math.Abs(m.Total),
                SoloDigitos(m.Nrocae),
                m.Compro.Trim()));
        }

        return filas;
    }

    static void Cruzar(ConciliacionArcaResultadoDTO dto, List<FilaArca> arca, List<FilaSabio> sabio)
    {
        // These counts are of rows read, before grouping, so they include duplicates and rows that
        // end up with no partner.
        dto.CantidadArca = arca.Count;
        dto.CantidadSabio = sabio.Count;

        var mapaArca = arca.GroupBy(f => f.Clave).ToDictionary(g => g.Key, g => g.ToList());
        var mapaSabio = sabio.GroupBy(f => f.Clave).ToDictionary(g => g.Key, g => g.ToList());

        // Una misma clave puede repetirse: los repetidos se cruzan en orden y
        // lo que sobra de un lado queda como faltante del otro.
        foreach (var ((tipo, punto, numero), deArca) in mapaArca)
        {
            // A key with no local rows at all sends every ARCA row under it to FaltanEnSabio.
            if (!mapaSabio.TryGetValue((tipo, punto, numero), out var deSabio))
            {
                dto.FaltanEnSabio.AddRange(deArca.Select(AFilaArca));
                continue;
            }

            // Pairs rows by list order and counts each pair as a match even when it later lands in
            // Difieren; e.g. 3 ARCA rows and 1 local row under one key add 1 here, check that
            // single pair, and send the other 2 ARCA rows to FaltanEnSabio.
            dto.CantidadCoinciden += Math.Min(deArca.Count, deSabio.Count);

            int cruzados = Math.Min(deArca.Count, deSabio.Count);
            for (int i = 0; i < cruzados; i++)
            {
                string diferencia = MotivoDiferencia(deArca[i], deSabio[i]);
                if (diferencia.Length > 0)
                    dto.Difieren.Add(AFilaDiferencia(deArca[i], deSabio[i], diferencia));
            }

            if (deArca.Count > deSabio.Count)
                dto.FaltanEnSabio.AddRange(deArca.Skip(deSabio.Count).Select(AFilaArca));
            else if (deSabio.Count > deArca.Count)
                dto.FaltanEnArca.AddRange(deSabio.Skip(deArca.Count).Select(AFilaSabio));
        }

        // Second pass picks up keys that exist only locally; keys present on both sides were
        // already settled in the first loop.
        foreach (var ((tipo, punto, numero), deSabio) in mapaSabio)
        {
            if (!mapaArca.ContainsKey((tipo, punto, numero)))
                dto.FaltanEnArca.AddRange(deSabio.Select(AFilaSabio));
        }

        // Each list is sorted by date and then by the displayed voucher text, which starts with
        // the type name, so rows of the same date group by type.
        dto.FaltanEnSabio = dto.FaltanEnSabio.OrderBy(f => f.Fecha).ThenBy(f => f.Comprobante).ToList();
        dto.FaltanEnArca = dto.FaltanEnArca.OrderBy(f => f.Fecha).ThenBy(f => f.Comprobante).ToList();
        dto.Difieren = dto.Difieren.OrderBy(f => f.Fecha).ThenBy(f => f.Comprobante).ToList();
    }

    static string MotivoDiferencia(FilaArca arca, FilaSabio sabio)
    {
        var motivos = new List<string>();

        // Only a difference strictly greater than the tolerance is flagged, so exactly 0.02 still
        // counts as equal.
        if (Math.Abs(arca.Total - sabio.Total) > Tolerancia)
            motivos.Add("el total no coincide");

        // El CAE es dato fiscal: si están los dos y no son iguales, algo anda mal.
        if (arca.Cae.Length > 0 && sabio.Cae.Length > 0 && arca.Cae != sabio.Cae)
            motivos.Add("el CAE no coincide");

        // An empty string means the pair agrees; with both problems the reasons are joined, giving
        // "el total no coincide y el CAE no coincide".
        return string.Join(" y ", motivos);
    }

    /// <summary>
    /// ARCA rows take their letter from the type code through LetraDeTipo, since no letter is read
    /// from the file.
    /// </summary>
    static ConciliacionArcaFilaDTO AFilaArca(FilaArca f) => new()
    {
        Fecha = f.Fecha,
        Comprobante = TextoComprobante(f.Tipo, f.PuntoVenta, f.Numero, LetraDeTipo(f.Tipo)),
        Contraparte = f.Denominacion,
        Cuit = f.Cuit,
        Cae = f.Cae,
        Total = f.Total
    };

    static ConciliacionArcaFilaDTO AFilaSabio(FilaSabio f) => new()
    {
        Fecha = f.Fecha,
        Comprobante = TextoComprobante(f.Tipo, f.PuntoVenta, f.Numero, f.Letra),
        Contraparte = f.Denominacion,
        Cuit = f.Cuit,
        Cae = f.Cae,
        Total = f.Total
    };

    /// <summary>
    /// ARCA values take precedence; name, CUIT and CAE fall back to the local row only when the
    /// ARCA field is empty, and the letter always comes from the local row.
    /// </summary>
    static ConciliacionArcaFilaDTO AFilaDiferencia(FilaArca arca, FilaSabio sabio, string motivo) => new()
    {
        Fecha = arca.Fecha,
        Comprobante = TextoComprobante(arca.Tipo, arca.PuntoVenta, arca.Numero, sabio.Letra),
        Contraparte = string.IsNullOrWhiteSpace(arca.Denominacion) ? sabio.Denominacion : arca.Denominacion,
        Cuit = arca.Cuit.Length > 0 ? arca.Cuit : sabio.Cuit,
        Cae = arca.Cae.Length > 0 ? arca.Cae : sabio.Cae,
        Total = arca.Total,
        TotalArca = arca.Total,
        TotalSabio = sabio.Total,
        Detalle = motivo
    };

    static string TextoComprobante(short tipo, int punto, int numero, string letra)
    {
        string nombre = NombreTipo(tipo);
        // E.g. type 1, point 3, number 45, letter "A" gives "Factura A 0003-00000045 A"; an
        // unknown type 99 with an empty letter gives "Tipo 99 0003-00000045" once Trim removes the
        // trailing space.
        return $"{nombre} {punto:0000}-{numero:00000000} {letra}".Trim();
    }

    // ------------------------------------------------------------------
    // Lectura del archivo
    // ------------------------------------------------------------------

    // Acepta tanto el CSV como el Excel. Devuelve siempre el mismo formato
    // normalizado para que el cruce no sepa de dónde vino.
    static List<FilaArca> LeerArchivo(Stream archivo, string nombre)
    {
        // Only the extension of the given name picks the reader; any other or missing extension is
        // read as CSV.
        string extension = Path.GetExtension(nombre).ToLowerInvariant();
        if (extension == ".xlsx" || extension == ".xls")
            return LeerExcel(archivo);

        return LeerCsv(archivo);
    }

    static List<FilaArca> LeerCsv(Stream archivo)
    {
        // Honors a byte-order mark if present and otherwise decodes as UTF-8.
        using var reader = new StreamReader(archivo, Encoding.UTF8, true);
        string contenido = reader.ReadToEnd();

        // Windows, old Mac and Unix line endings are all turned into a single newline before
        // splitting, so no stray carriage return ends up in the last cell.
        string[] lineas = contenido.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Si alguna línea trae ";" ese es el separador; si no, la coma.
        char separador = lineas.FirstOrDefault(l => l.Contains(';'))?.Contains(';') ?? false ? ';' : ',';

        List<string>? headers = null;
        var filas = new List<FilaArca>();

        foreach (var linea in lineas)
        {
            if (string.IsNullOrWhiteSpace(linea)) continue;

            var celdas = PartirCsv(linea, separador);

            // Lines are ignored until one has a cell containing "punto de venta"; that line's
            // cells, normalized, become the header list that ArmarFila searches by substring.
            if (headers == null)
            {
                if (celdas.Any(c => Normalizar(c).Contains("punto de venta")))
                    headers = celdas.Select(Normalizar).ToList();
                continue;
            }

            var fila = ArmarFila(headers, celdas);
            if (fila != null) filas.Add(fila);
        }

        return filas;
    }

    static List<FilaArca> LeerExcel(Stream archivo)
    {
        // WorkbookFactory opens both .xls and .xlsx, and only the first sheet is read.
        using var workbook = WorkbookFactory.Create(archivo);
        var hoja = workbook.GetSheetAt(0);
        // DataFormatter turns each cell into its displayed text under es-AR, so numbers and dates
        // reach ArmarFila as strings, as they do on the CSV path.
        var formatter = new DataFormatter(CulturaAr);

        List<string>? headers = null;
        var filas = new List<FilaArca>();

        for (int i = hoja.FirstRowNum; i <= hoja.LastRowNum; i++)
        {
            var row = hoja.GetRow(i);
            if (row == null) continue;

            var celdas = new List<string>();
            // LastCellNum is one past the last cell index, and missing cells still occupy their
            // slot, so column positions line up with the header list.
            for (int c = 0; c < row.LastCellNum; c++)
            {
                var cell = row.GetCell(c);
                celdas.Add(formatter.FormatCellValue(cell)?.Trim() ?? "");
            }

            if (headers == null)
            {
                if (celdas.Any(x => Normalizar(x).Contains("punto de venta")))
                    headers = celdas.Select(Normalizar).ToList();
                continue;
            }

            var fila = ArmarFila(headers, celdas);
            if (fila != null) filas.Add(fila);
        }

        return filas;
    }

    static FilaArca? ArmarFila(List<string> headers, List<string> celdas)
    {
        // Returns the cell under the first header, scanning left to right, that contains any of
        // the given names, so column order and not argument order decides between candidates; a
        // header past the row's last cell yields an empty string.
        string Valor(params string[] nombres)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                if (nombres.Any(n => headers[i].Contains(n)))
                    return i < celdas.Count ? celdas[i].Trim().Trim('"') : "";
            }
            return "";
        }

        // A row whose type, point of sale or number does not parse returns null, and the readers
        // drop it.
        if (!short.TryParse(Valor("tipo de comprobante"), NumberStyles.Integer, CulturaAr, out short tipo)
            && !short.TryParse(Valor("tipo de comprobante"), NumberStyles.Integer, CultureInfo.InvariantCulture, out tipo))
            return null;

        if (!int.TryParse(Valor("punto de venta"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int punto))
            return null;

        // El número del comprobante es la columna "número desde".
        if (!int.TryParse(SoloDigitos(Valor("numero desde")), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero))
            return null;

        string fechaTxt = Valor("fecha de emision", "fecha");
        // An unparseable date does not reject the row: it falls back to DateTime.MinValue, and the
        // row still takes part in matching because the key holds no date.
        if (!DateTime.TryParse(fechaTxt, CulturaAr, DateTimeStyles.None, out DateTime fecha))
        {
            if (!DateTime.TryParse(fechaTxt, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
                fecha = DateTime.MinValue;
        }

        string totalTxt = Valor("imp. total", "importe total");
        // A value with a comma is tried as es-AR first, so "1.234,56" gives 1234.56; otherwise
        // invariant parsing reads "1234.56" as 1234.56. The last es-AR attempt runs only if both
        // fail, and total stays zero if it fails too.
        if (!(totalTxt.Contains(',') && decimal.TryParse(totalTxt, NumberStyles.Number, CulturaAr, out decimal total))
            && !decimal.TryParse(totalTxt, NumberStyles.Number, CultureInfo.InvariantCulture, out total))
            decimal.TryParse(totalTxt, NumberStyles.Number, CulturaAr, out total);

        // Each lookup lists the receptor column, then emisor, then any match, but the
        // first-matching-header rule still applies, so whichever such column comes first in the
        // file is used.
        string denominacion = Valor("denominacion receptor", "denominacion emisor", "denominacion");
        string cuit = SoloDigitos(Valor("nro. doc. receptor", "nro. doc. emisor", "nro. doc"));
        string cae = SoloDigitos(Valor("cod. autorizacion", "cód. autorización"));

        return new FilaArca(fecha, tipo, punto, numero, cuit, denominacion, Math.Abs(total), cae);
    }

    // CSV mínimo: las comillas agrupan el texto (el separador adentro no corta)
    // y se descartan; no contempla comillas escapadas.
    static List<string> PartirCsv(string linea, char sep)
    {
        var celdas = new List<string>();
        var actual = new StringBuilder();
        bool entreComillas = false;

        // A quote toggles the in-quotes state and is itself dropped; e.g. with ';' the line
        // "1.234,56";B splits into 1.234,56 and B.
        foreach (char ch in linea)
        {
            if (ch == '"') { entreComillas = !entreComillas; continue; }
            if (ch == sep && !entreComillas) { celdas.Add(actual.ToString()); actual.Clear(); continue; }
            actual.Append(ch);
        }
        // The last cell is added after the loop, so a line ending in a separator yields a trailing
        // empty cell.
        celdas.Add(actual.ToString());

        return celdas;
    }

    /// <summary>
    /// Lower-cases and removes accents from lowercase vowels, so header searches can use plain
    /// unaccented names.
    /// </summary>
    static string Normalizar(string valor) => (valor ?? "").Trim().Trim('"').ToLowerInvariant()
        .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");

    /// <summary>
    /// Keeps only digits, so CUIT and CAE values compare equal with or without dashes or spaces;
    /// null or blank input gives an empty string.
    /// </summary>
    static string SoloDigitos(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "";
        return new string(valor.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Letter per type code; unlisted codes give an empty letter, which TextoComprobante trims
    /// away.
    /// </summary>
    static string LetraDeTipo(short tipo) => tipo switch
    {
        1 or 2 or 3 or 4 or 5 or 51 or 52 or 53 or 201 or 202 or 203 => "A",
        6 or 7 or 8 or 9 or 10 or 206 or 207 or 208 => "B",
        11 or 12 or 13 or 211 or 212 or 213 => "C",
        _ => ""
    };

    /// <summary>
    /// Display name that starts the voucher text and therefore acts as the secondary sort key in
    /// Cruzar; unknown codes still produce readable text.
    /// </summary>
    static string NombreTipo(short tipo) => tipo switch
    {
        1 => "Factura A",
        2 => "Nota de débito A",
        3 => "Nota de crédito A",
        6 => "Factura B",
        7 => "Nota de débito B",
        8 => "Nota de crédito B",
        11 => "Factura C",
        12 => "Nota de débito C",
        13 => "Nota de crédito C",
        51 => "Factura M",
        52 => "Nota de débito M",
        53 => "Nota de crédito M",
        201 => "Factura de crédito A",
        202 => "Nota de débito electrónica A",
        203 => "Nota de crédito electrónica A",
        206 => "Factura de crédito B",
        207 => "Nota de débito electrónica B",
        208 => "Nota de crédito electrónica B",
        211 => "Factura de crédito C",
        212 => "Nota de débito electrónica C",
        213 => "Nota de crédito electrónica C",
        _ => $"Tipo {tipo}"
    };
}
