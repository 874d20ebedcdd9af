using System.Globalization;
using System.Text;
using OfficeOpenXml;
using RalbeTia.Sdk.Multimodal;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Lee la planilla Excel (.xlsx) o CSV de un archivo adjunto a un turno de usuario y expone
/// sus hojas como datos: encabezados por nombre de columna (la letra de Excel queda como
/// alias) y filas con el texto de sus celdas.
/// </summary>
internal static class PlanillaSelrovik
{
    /// <summary>
    /// Lee una planilla adjunta. Sin nombre de hoja, la primera que tenga datos; con nombre,
    /// la primera cuyo nombre lo contenga.
    /// </summary>
    internal static (Planilla? Planilla, string Error) Leer(AgentAttachment adjunto, string? hoja)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(adjunto.Base64Content);
        }
        catch (FormatException)
        {
            return (null!, $"El archivo llegó dañado. Pedile que lo adjunte de nuevo.");
        }

        var nombre = adjunto.FileName;
        // The format is chosen by the file extension only, never by the content. A .txt file is
        // read as CSV.
        if (nombre.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
            nombre.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            return (LeerCsv(bytes), null);
        }

        if (nombre.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
        {
            return (null!, "Es un Excel viejo (.xls): pedile que lo guarde como .xlsx y lo adjunte de nuevo.");
        }

        if (!nombre.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) &&
            !nombre.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
        {
            return (null!, $"«{nombre}» no es una planilla (Excel .xlsx o CSV).");
        }

        try
        {
            // The license context must be set before an ExcelPackage is constructed, or EPPlus
            // throws.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using var paquete = new ExcelPackage(new MemoryStream(bytes));
            var todas = paquete.Workbook.Worksheets.Select(w => w.Name).ToList();
            // Without a sheet name, sheets with no cells (Dimension null) are skipped. With a
            // name, a case-insensitive substring match is used, so "ven" can pick "Ventas".
            var elegida = string.IsNullOrWhiteSpace(hoja)
                ? paquete.Workbook.Worksheets.FirstOrDefault(w => w.Dimension is not null)
                : paquete.Workbook.Worksheets.FirstOrDefault(
                    w => w.Name.Contains(hoja.Trim(), StringComparison.OrdinalIgnoreCase));
            // This also covers a named sheet that exists but is empty.
            if (elegida?.Dimension is null)
            {
                return (null!, string.IsNullOrWhiteSpace(hoja)
                    ? "La planilla está vacía."
                    : $"No hay una hoja «{hoja}» con datos. Hojas: {string.Join(", ", todas)}.");
            }
            var marco = elegida.Dimension;
            var filaEncabezado = marco.Start.Row;
            // Leading blank rows inside Dimension are skipped so the first row with any text
            // becomes the header. If every row is blank, the header index ends past the last row
            // and no data rows are read.
            while (filaEncabezado <= marco.End.Row &&
                   Enumerable.Range(marco.Start.Column, marco.End.Column - marco.Start.Column + 1)
                       .All(c => string.IsNullOrWhiteSpace(elegida.Cells[filaEncabezado, c].Text)))
            {
                filaEncabezado++;
            }
            var columnas = new List<string>();
            for (var c = marco.Start.Column; c <= marco.End.Column; c++)
            {
                // Encabezado receives the absolute column number, so the letter used for blank or
                // duplicate headers is the real Excel column letter.
                columnas.Add(Encabezado(elegida.Cells[filaEncabezado, c].Text, c, columnas));
            }
            var filas = new List<Dictionary<string, string>>();
            for (var r = filaEncabezado + 1; r <= marco.End.Row; r++)
            {
                var fila = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var c = marco.Start.Column; c <= marco.End.Column; c++)
                {
                    // Column c maps to a position in the list relative to the start column,
                    // matching the order in which the headers were added.
                    fila[columnas[c - marco.Start.Column]] = elegida.Cells[r, c].Text.Trim();
                }
                // Rows whose cells are all blank after trimming are left out of Filas.
                if (fila.Values.Any(v => v.Length > 0))
                {
                    filas.Add(fila);
                }
            }
            return (new Planilla(elegida.Name, todas, columnas, filas, marco.Start.Column), null);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or InvalidOperationException)
        {
            return (null!, $"No se pudo abrir «{nombre}»: {error.Message}");
        }
    }

    /// <summary>
    /// Valor de la columna de una fila — por nombre exacto o alias de letra (D, E, AH…) —;
    /// vacío si no existe.
    /// </summary>
    internal static string Valor(Planilla planilla, Dictionary<string, string> fila, string columna)
    {
        // An exact header name, compared case-insensitively, takes priority over a letter alias. A
        // header literally named "B" therefore shadows column B.
        if (fila.TryGetValue(columna.Trim(), out var valor))
        {
            return valor;
        }
        // The letter is the sheet's own column letter, taken from the sheet's first used column
        // onward, and letters outside the used range give an empty string.
        var indice = IndiceDeLetra(columna.Trim()) - planilla.PrimeraColumna + 1;
        return indice >= 0 && indice < planilla.Columnas.Count &&
               fila.TryGetValue(planilla.Columnas[indice], out var porLetra)
            ? porLetra
            : string.Empty;
    }

    /// <summary>
    /// La columna existe — por nombre exacto o alias de letra (D, E, AH…)?
    /// </summary>
    internal static bool Existe(Planilla planilla, string columna)
    {
        var buscada = columna.Trim();
        return planilla.Columnas.Any(
                   x => string.Equals(x, buscada, StringComparison.OrdinalIgnoreCase)) ||
               IndiceDeLetra(buscada) - planilla.PrimeraColumna + 1 is { } indice and >= 0 &&
               indice < planilla.Columnas.Count;
    }

    /// <summary>
    /// Muestra de la planilla — hojas, columnas y las primeras filas — para que el modelo
    /// sepa qué hay.
    /// </summary>
    internal static string Muestra(Planilla planilla, int filas = 5)
    {
        var texto = new StringBuilder($"Hoja «{planilla.Hoja}»");
        if (planilla.Hojas.Count > 1)
        {
            texto.Append($" (hojas: {string.Join(", ", planilla.Hojas)})");
        }
        texto.Append($", {planilla.Filas.Count} filas. Columnas: ");
        texto.Append(string.Join(", ",
                planilla.Columnas.Select((c, i) => $"{Letra(planilla.PrimeraColumna - 1 + i)} «{c}»")))
            .Append('\n');
        foreach (var fila in planilla.Filas.Take(filas))
        {
            texto.Append("- ").Append(string.Join(" | ",
                planilla.Columnas.Take(12).Select(c => fila.GetValueOrDefault(c, ""))))
                .Append('\n');
        }
        return texto.ToString();
    }

    /// <summary>
    /// El CSV en líneas — detecta la codificación y excluye el BOM; ConMarca indica si el
    /// texto llevaba BOM, para reescribirlo con la misma marca.
    /// </summary>
    internal static Csv LeerLineasCsv(byte[] bytes)
    {
        string texto;
        var utf8 = true;
        try
        {
            // The strict decoder throws on invalid UTF-8 instead of inserting replacement
            // characters, and that exception is what triggers the Latin-1 fallback.
            texto = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this decode cannot fail.
            texto = Encoding.Latin1.GetString(bytes);
            utf8 = false;
        }
        // A BOM is only looked for after a successful UTF-8 decode. A Latin-1 decode never reports
        // one.
        var conMarca = utf8 && texto.Length > 0 && texto[0] == '\uFEFF';
        if (conMarca)
        {
            texto = texto[1..];
        }
        // Blank and whitespace-only lines are dropped, so they never become empty rows. A line
        // break inside a quoted value still splits the record here.
        var lineas = texto.Replace("\r\n", "\n").Split('\n')
            .Where(l => l.Trim().Length > 0).ToList();
        if (lineas.Count == 0)
        {
            // With no lines there is nothing to detect, so ';' is returned as the default
            // separator.
            return new Csv([], ';', utf8, conMarca);
        }
        // On a tie, including a first line with neither character, ';' wins.
        var separador = lineas[0].Count(ch => ch == ';') >= lineas[0].Count(ch => ch == ',')
            ? ';'
            : ',';
        return new Csv(lineas.Select(l => Partir(l, separador)).ToList(), separador, utf8, conMarca);
    }

    /// <summary>
    /// CSV = una sola hoja, «CSV»; el separador se detecta por la primera línea.
    /// </summary>
    private static Planilla LeerCsv(byte[] bytes)
    {
        var csv = LeerLineasCsv(bytes);
        if (csv.Lineas.Count == 0)
        {
            return new Planilla("CSV", ["CSV"], [], []);
        }
        var columnas = new List<string>();
        for (var i = 0; i < csv.Lineas[0].Count; i++)
        {
            columnas.Add(Encabezado(csv.Lineas[0][i], i + 1, columnas));
        }
        var filas = csv.Lineas.Skip(1).Select(celdas =>
        {
            var fila = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < columnas.Count; i++)
            {
                // Missing trailing cells become empty strings. Extra cells beyond the header count
                // are ignored.
                fila[columnas[i]] = i < celdas.Count ? celdas[i].Trim() : string.Empty;
            }
            return fila;
        }).ToList();
        return new Planilla("CSV", ["CSV"], columnas, filas);
    }

    /// <summary>
    /// El marco de la hoja: la primera y la última fila con datos dentro de su Dimension,
    /// con los encabezados tomados de la primera; null si la hoja no tiene datos.
    /// </summary>
    internal static Marco? Medir(ExcelWorksheet hoja)
    {
        var dim = hoja.Dimension;
        if (dim is null)
        {
            return null;
        }
        bool FilaVacia(int r)
        {
            for (var c = dim.Start.Column; c <= dim.End.Column; c++)
            {
                if (!EsVacio(hoja.GetValue(r, c)))
                {
                    return false;
                }
            }
            return true;
        }
        var primera = dim.Start.Row;
        // Medir uses raw values rather than display text, so a cell is blank only when it is null
        // or a whitespace string.
        while (primera <= dim.End.Row && FilaVacia(primera))
        {
            primera++;
        }
        if (primera > dim.End.Row)
        {
            return null; // hoja toda vacía
        }
        var ultima = dim.End.Row;
        // Trailing blank rows are trimmed, but ultima never drops below primera, so a one-row
        // sheet keeps only the header.
        while (ultima > primera && FilaVacia(ultima))
        {
            ultima--;
        }
        var columnas = new List<string>();
        for (var c = dim.Start.Column; c <= dim.End.Column; c++)
        {
            columnas.Add(Encabezado(hoja.Cells[primera, c].Text, c, columnas));
        }
        return new Marco(primera, dim.Start.Column, ultima, columnas);
    }

    /// <summary>
    /// Una celda no es dato si su valor es null o un texto vacío o de puros espacios.
    /// </summary>
    internal static bool EsVacio(object? valor) =>
        valor is null || (valor is string t && string.IsNullOrWhiteSpace(t));

    /// <summary>
    /// Índice de la columna pedida — nombre exacto, ignorando mayúsculas y tildes, o el alias
    /// de letra (D, E, AH…) de la hoja, cuyas columnas empiezan en <paramref name="primera"/> —; -1 si no
    /// existe. El nombre se busca antes que el alias.
    /// </summary>
    internal static int IndiceDeColumna(IReadOnlyList<string> columnas, string pedida, int primera = 1)
    {
        var modo = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        // Surrounding guillemets or double quotes are stripped, so a name copied from Muestra's
        // «...» output still matches.
        var buscada = (pedida ?? string.Empty).Trim().Trim('«', '»', '"');
        if (buscada.Length == 0)
        {
            return -1;
        }
        // The es-AR culture compare with IgnoreNonSpace makes accented and unaccented names match,
        // so "Cantidad" matches "cantídad".
        var comparador = CultureInfo.GetCultureInfo("es-AR").CompareInfo;
        for (var i = 0; i < columnas.Count; i++)
        {
            // Every header is tried by name before any letter alias is considered.
            if (comparador.Compare(columnas[i].Trim(), buscada, modo) == 0)
            {
                return i;
            }
        }
        var letra = IndiceDeLetra(buscada) - primera + 1;
        return letra >= 0 && letra < columnas.Count ? letra : -1;
    }

    /// <summary>
    /// Parte una línea de CSV por sus celdas, respetando las que van entre comillas.
    /// </summary>
    internal static List<string> Partir(string linea, char sep)
    {
        var celdas = new List<string>();
        var actual = new StringBuilder();
        var enComillas = false;
        for (var i = 0; i < linea.Length; i++)
        {
            char c = linea[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote is an escaped literal quote, so "x""y" becomes
                // x"y. The second quote is consumed here.
                if (enComillas && i + 1 < linea.Length && linea[i + 1] == '"')
                {
                    actual.Append('"');
                    i++;
                }
                else if (enComillas)
                {
                    enComillas = false;
                }
                else if (EsSoloEspacios(actual))
                {
                    actual.Clear();
                    enComillas = true;
                }
                else
                {
                    // A quote in the middle of an unquoted value is kept as data, so ab"c stays
                    // ab"c.
                    actual.Append('"'); // la comilla es parte del valor
                }
            }
            else if (c == sep && !enComillas)
            {
                celdas.Add(actual.ToString());
                actual.Clear();
            }
            else
            {
                actual.Append(c);
            }
        }
        // The last cell is always added, so an empty line or a trailing separator yields an empty
        // final cell.
        celdas.Add(actual.ToString());
        return celdas;
    }

    // Solo espacios en blanco (espacios, tabs, nbsp…): una comilla después de ellos abre un
    // valor entre comillas.
    private static bool EsSoloEspacios(StringBuilder texto)
    {
        for (var i = 0; i < texto.Length; i++)
        {
            if (!char.IsWhiteSpace(texto[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Encabezado = el texto de la celda; si está vacío queda la letra de la columna, y si
    /// repite una columna ya usada, la letra va delante del texto.
    /// </summary>
    internal static string Encabezado(string? texto, int columna, List<string> previos)
    {
        var limpio = (texto ?? "").Trim();
        // Duplicates are compared case-insensitively, matching the row dictionaries' comparer.
        // Without this, a repeated header would overwrite the first one's values.
        if (limpio.Length == 0 || previos.Contains(limpio, StringComparer.OrdinalIgnoreCase))
        {
            // A blank header in column 3 becomes "C". A second "Total" in column 5 becomes "E
            // Total". Every key in Columnas stays unique.
            limpio = Letra(columna - 1) + (limpio.Length == 0 ? "" : " " + limpio);
        }
        return limpio;
    }

    internal static string Letra(int indice)
    {
        var letra = string.Empty;
        // Bijective base 26 with no zero digit: index 27 gives n=28, which yields 'B' and then
        // n=1, which yields 'A', so "AB". Index 0 gives "A".
        for (var n = indice + 1; n > 0; n = (n - 1) / 26)
        {
            letra = (char)('A' + (n - 1) % 26) + letra;
        }
        return letra;
    }

    private static int IndiceDeLetra(string letra)
    {
        if (letra.Length is > 3 or 0 || !letra.All(char.IsAsciiLetter))
        {
            return -1;
        }
        var indice = 0;
        foreach (var c in letra.ToUpperInvariant())
        {
            // The inverse of Letra: "AB" gives 1*26+2 = 28, so the result is 27. The length limit
            // of 3 keeps the index at or below "ZZZ" = 18277.
            indice = indice * 26 + (c - 'A' + 1);
        }
        return indice - 1;
    }

    /// <summary>
    /// Hoja: la hoja leída; Hojas: todas las hojas del libro — para pedir otra sin reenviar
    /// el archivo; Columnas: los encabezados en orden (la letra de la columna sirve de alias);
    /// Filas: cada celda por encabezado; PrimeraColumna: la columna de la hoja donde empieza.
    /// </summary>
    internal sealed record Planilla(string Hoja, List<string> Hojas, List<string> Columnas,
        List<Dictionary<string, string>> Filas, int PrimeraColumna = 1);

    /// <summary>
    /// Las líneas del CSV partidas en celdas, el separador, si el texto era UTF-8 y si
    /// llevaba BOM.
    /// </summary>
    internal sealed record Csv(List<List<string>> Lineas, char Separador, bool Utf8, bool ConMarca);

    /// <summary>
    /// El marco de una planilla — posiciones absolutas — y sus columnas por nombre.
    /// Filas = las filas entre la de encabezados y la última con datos.
    /// </summary>
    internal sealed record Marco(int FilaEncabezado, int PrimeraColumna, int UltimaFila,
        List<string> Columnas)
    {
        /// <summary>
        /// The header row itself is not counted, so header row 1 with last row 10 gives 9 data
        /// rows.
        /// </summary>
        public int Filas => Math.Max(0, UltimaFila - FilaEncabezado);

        public int UltimaColumna => PrimeraColumna + Columnas.Count - 1;
    }
}
