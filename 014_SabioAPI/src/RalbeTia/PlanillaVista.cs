using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// Mira las planillas como planillas (ADR-017): el tipo y el formato salen de como son
    /// escritas, no del nombre de la columna ni de su contenido. Va dentro del API porque ve
    /// los datos del blob
    /// </summary>
    internal static class PlanillaVista
    {
        // ISO con tiempo: antes el formato caia a ToString() y la fecha llegaba como "2026-05-20 00:00:00"
        private const string FechaIso = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>si un nombre de hoja pertenece a la planilla cruda, asi la receta sabe a quien recortar</summary>
        internal static bool EsPlanilla(string nombre)
        {
            // A null name is read as empty, so it has no extension and is not a sheet; the check
            // ignores case, so ".XLSX" counts.
            string ext = Path.GetExtension(nombre ?? string.Empty).ToLowerInvariant();
            return ext == ".xlsx" || ext == ".xlsm" || ext == ".csv";
        }

        /// <summary>la tanda de la hoja pedida (o la primera) de un Excel o de un CSV, desde la fila de datos
        /// <paramref name="desde"/> y hasta <paramref name="cantidad"/> filas (0: las de una tanda, con tope);
        /// si no hay planilla que abrir, null y el motivo</summary>
        internal static (SelrovikPlanillaDTO? Leida, string? Complemento) Leer(byte[] datos, string nombre, string? hoja, int desde, int cantidad)
        {
            if (!EsPlanilla(nombre)) return (null, "El archivo no es una planilla (Excel o CSV).");
            desde = Math.Max(0, desde);
            cantidad = cantidad <= 0 ? SelrovikPlanillaDTO.FilasPorTramo : Math.Min(cantidad, SelrovikPlanillaDTO.MaxFilasPorTramo);
            if (Path.GetExtension(nombre).Equals(".csv", StringComparison.OrdinalIgnoreCase)) return (LeerCsv(datos, desde, cantidad), null);

            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using var paquete = new ExcelPackage(new MemoryStream(datos));
            ExcelWorksheets libro;
            try { libro = paquete.Workbook.Worksheets; }
            catch (Exception error) when (error is InvalidDataException or IOException or InvalidOperationException)
            {
                return (null, $"No se pudo abrir «{nombre}»: {error.Message}");
            }
            // como PlanillaSelrovik: sin nombre, la primera hoja con datos; con nombre, la que lo contiene
            var hojaExcel = string.IsNullOrWhiteSpace(hoja)
                ? libro.FirstOrDefault(w => w.Dimension is not null) ?? libro.FirstOrDefault()
                : libro.FirstOrDefault(w => w.Name.Contains(hoja.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hojaExcel is null) return (null, $"No hay una hoja «{hoja}». Hojas: {string.Join(", ", libro.Select(h => h.Name))}.");
            var resultado = new SelrovikPlanillaDTO { Hojas = libro.Select(h => h.Name).ToList(), Hoja = hojaExcel.Name, Desde = desde };
            var marco = PlanillaSelrovik.Medir(hojaExcel);
            if (marco is null) return (resultado, null);

            resultado.TotalFilas = marco.Filas;
            int primeraFila = marco.FilaEncabezado + 1 + desde;
            int ultimaFila = Math.Min(marco.UltimaFila, primeraFila + cantidad - 1);
            var filas = new List<object[]>();
            for (int f = primeraFila; f <= ultimaFila; f++)
                filas.Add(Enumerable.Range(0, marco.Columnas.Count).Select(c => hojaExcel.GetValue(f, marco.PrimeraColumna + c)).ToArray());

            for (int c = 0; c < marco.Columnas.Count; c++)
            {
                int columnaExcel = marco.PrimeraColumna + c;
                // una columna de fechas trae las seriales de Excel como numeros: pasan a ser fechas
                if (EsColumnaDeFechas(hojaExcel, marco, c))
                    foreach (object[] fila in filas)
                        if (Fecha(fila[c]) is { } fecha) fila[c] = fecha;
                Clase clase = ClaseDe(filas, c);
                int decimales = Decimales(FormatoDeLaColumna(hojaExcel, filas, primeraFila, columnaExcel, c));
                resultado.Columnas.Add(new SqlColumnMetaDTO { Name = marco.Columnas[c], ClrTypeName = TipoDe(clase), IsNullable = true });
                for (int f = 0; f < filas.Count; f++)
                    filas[f][c] = Celda(filas[f][c], clase, decimales, hojaExcel, primeraFila + f, columnaExcel);
            }
            resultado.Filas = filas;
            return (resultado, null);
        }

        /// <summary>los decimales que muestra el formato de la columna: sin formato, -1 (el valor entero)</summary>
        private static int Decimales(string formato)
        {
            if (formato.Length == 0) return -1;
            Match m = DecimalesDelFormato.Match(Literales.Replace(formato, string.Empty));
            return m.Success ? m.Groups[1].Length : 0;
        }

        /// <summary>la grilla de un CSV recortada desde la fila pedida: la primera linea da los
        /// encabezados y todas las columnas son texto</summary>
        private static SelrovikPlanillaDTO LeerCsv(byte[] datos, int desde, int cantidad)
        {
            PlanillaSelrovik.Csv csv = PlanillaSelrovik.LeerLineasCsv(datos);
            SelrovikPlanillaDTO resultado = new SelrovikPlanillaDTO { Hojas = new List<string> { "CSV" }, Hoja = "CSV", Desde = desde };
            if (csv.Lineas.Count == 0)
                return resultado;

            List<string> encabezados = new List<string>();
            // The widest line sets the width, so a short header line still yields one column per
            // cell of the longest row, and missing headers are filled in by Encabezado from the
            // column number.
            int ancho = csv.Lineas.Max(l => l.Count);
            for (int c = 0; c < ancho; c++)
                encabezados.Add(PlanillaSelrovik.Encabezado(c < csv.Lineas[0].Count ? csv.Lineas[0][c] : string.Empty, c + 1, encabezados));

            resultado.Columnas = encabezados.Select(c => new SqlColumnMetaDTO { Name = c, ClrTypeName = TipoDe(Clase.Texto), IsNullable = true }).ToList();

            // The header line is not a data row, so a CSV with only a header reports zero rows and
            // `desde` is counted from the first data line: desde 0 starts at the second line.
            resultado.TotalFilas = csv.Lineas.Count - 1;
            resultado.Filas = csv.Lineas.Skip(1 + desde).Take(cantidad)
                .Select(l => Enumerable.Range(0, ancho).Select(i => i < l.Count && l[i].Length > 0 ? l[i] : null).ToArray<object>()).ToList();
            return resultado;
        }

        /// <summary>de que clase es la columna: lo que sus celdas son y no el nombre que le pongan.
        /// Una celda que no es de esa clase la manda escribir el transform</summary>
        private static Clase ClaseDe(List<object[]> filas, int columna)
        {
            // Stays null until the first non-empty cell; a column with only empty cells falls back
            // to text.
            Clase? clase = null;
            foreach (object[] fila in filas)
            {
                object? valor = fila[columna];
                if (PlanillaSelrovik.EsVacio(valor)) continue;

                Clase celda;
                if (valor is DateTime) celda = Clase.Fecha;
                else if (valor is bool) celda = Clase.Logico;
                else
                {
                    decimal? numero = Numero(valor);
                    // A number with no fractional part is an integer, so 5.0 counts as Entero and
                    // 5.25 as Decimal.
                    celda = numero is { } n ? (n == decimal.Truncate(n) ? Clase.Entero : Clase.Decimal) : Clase.Texto;
                }
                if (clase is null) { clase = celda; continue; }
                if (clase == celda) continue;
                // enteros y decimales conviven; todo lo demas se queda en texto
                clase = clase is Clase.Entero or Clase.Decimal && celda is Clase.Entero or Clase.Decimal ? Clase.Decimal : Clase.Texto;
            }
            return clase ?? Clase.Texto;
        }

        /// <summary>el formato con el que la planilla escribio la columna, desde la primera
        /// fila con valor. Es el que el usuario ve, asi que es el que el resumen repite</summary>
        private static string FormatoDeLaColumna(ExcelWorksheet hoja, List<object[]> filas, int primeraFila, int columnaExcel, int columna)
        {
            for (int f = 0; f < filas.Count; f++)
                if (!PlanillaSelrovik.EsVacio(filas[f][columna]))
                {
                    // The row in the sheet is offset by the first data row, so `f` indexes the
                    // read rows and `primeraFila + f` the same cell in Excel.
                    string formato = hoja.Cells[primeraFila + f, columnaExcel].Style.Numberformat.Format ?? string.Empty;
                    // "General" carries no user-chosen format, so it is reported as empty like a
                    // column with no values.
                    return formato.Equals("General", StringComparison.OrdinalIgnoreCase) ? string.Empty : formato;
                }
            return string.Empty;
        }

        /// <summary>el tipo para la columna del resumen, que va escrita desde el transform: la receta devuelve
        /// las filas como cadenas y crearla como el motor adivina le erraria a las fechas y a los decimales</summary>
        private static string TipoDe(Clase clase) => clase switch
        {
            Clase.Entero => "System.Int64",
            Clase.Decimal => "System.Decimal",
            Clase.Fecha => "System.DateTime",
            Clase.Logico => "System.Boolean",
            _ => "System.String"
        };

        /// <summary>lo leido de la celda, ya convertido a lo que su columna es: un entero es un entero y
        /// no "231836982.00", un fecha es la fecha y no el numero del calendario, y lo que no entra en su
        /// clase es texto. Asi el transform lo escribe sin palpar nada: los decimales corren los del formato
        /// de la columna, que son los que el usuario ve</summary>
        private static object? Celda(object? valor, Clase clase, int decimales, ExcelWorksheet hoja, int fila, int columna)
        {
            if (PlanillaSelrovik.EsVacio(valor)) return null;

            switch (clase)
            {
                case Clase.Entero or Clase.Decimal when Numero(valor) is { } numero:
                    // A negative count keeps the full value; otherwise it is rounded to the shown
                    // decimals, capped at 10. Example: 231836982.456 with 2 decimals gives
                    // 231836982.46, and 231836982.00 with 0 gives 231836982.
                    return decimales < 0 ? numero : decimal.Parse(numero.ToString("F" + Math.Min(decimales, 10), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                case Clase.Fecha when valor is DateTime fecha:
                    // Same-class dates go out as ISO with time, e.g. 2026-05-20T00:00:00, instead
                    // of the culture-dependent default.
                    return fecha.ToString(FechaIso, CultureInfo.InvariantCulture);

                case Clase.Logico when valor is bool logico:
                    return logico;
            }

            // una celda de tipo distinto a su columna (de las clases que si coinciden se encarga la de arriba):
            // lo escribo tal como el usuario la ve y la receta lo lleva a donde sirva
            return valor switch
            {
                string texto => texto,
                DateTime fecha => fecha.ToString(fecha.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                bool logico => logico ? "VERDADERO" : "FALSO",
                _ => hoja.Cells[fila, columna].Text is { Length: > 0 } mostrado ? mostrado : Convert.ToString(valor, CultureInfo.GetCultureInfo("es-AR"))
            };
        }

        // Lo que un formato hace de más sobre los dígitos: lo que va entre comillas, entre corchetes y lo escapado
        private static readonly Regex DecimalesDelFormato = new(@"^[^;]*?\.(0+)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        /// <summary>
        /// Removes quoted text, bracketed sections such as colors or locale codes, and
        /// backslash-escaped characters before letters are looked for.
        /// </summary>
        private static readonly Regex Literales = new("\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

        /// <summary>si el formato cambia el valor en vez de mostrarlo: las fechas tienen sus propios rótulos,
        /// y un número sin separador de miles (#,##0) sigue mostrando el número tal cual</summary>
        internal static bool EsFormatoDeFecha(string formato)
        {
            // Empty and "General" are never date formats, so a plain number cell is not taken as a
            // date.
            if (string.IsNullOrWhiteSpace(formato) || formato.Equals("General", StringComparison.OrdinalIgnoreCase)) return false;
            // lo que va entre comillas o entre corchetes no cuenta: "d/m" tiene una d que no es de una fecha
            string sinLiterales = Literales.Replace(formato, string.Empty).ToLowerInvariant();
            // Only d or y mark a date; m alone is left out because it is also minutes.
            return sinLiterales.Contains('d') || sinLiterales.Contains('y');
        }

        /// <summary>si el formato es de hora y no de fecha — hh:mm:ss, h:mm AM/PM. El general del calendario
        /// también tiene h y s ("d/m/yyyy h:mm:ss"), así que una fecha no cuenta por más que tenga esas letras</summary>
        internal static bool EsFormatoDeHora(string formato)
        {
            // A date format is excluded first, so "d/m/yyyy h:mm:ss" is a date and not a time.
            if (string.IsNullOrWhiteSpace(formato) || formato.Equals("General", StringComparison.OrdinalIgnoreCase) || EsFormatoDeFecha(formato)) return false;
            string sinLiterales = Literales.Replace(formato, string.Empty).ToLowerInvariant();
            return sinLiterales.Contains('h') || sinLiterales.Contains('s') || sinLiterales.Contains("am/pm", StringComparison.Ordinal);
        }

        /// <summary>la serial 1 es el 1 de enero de 1900: cualquier fecha anterior es la forma en que Excel guarda una hora</summary>
        internal static bool EsHoraSola(DateTime fecha) => fecha.Year < 1900;

        /// <summary>
        /// Seconds are shown only when not zero: 09:30:00 prints as "09:30", 09:30:15 as
        /// "09:30:15".
        /// </summary>
        internal static string Hora(DateTime fecha) => fecha.ToString(fecha.Second == 0 ? "HH:mm" : "HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>la fecha de la celda: la que ya es fecha, o la serial de Excel que el calendario acepta</summary>
        internal static DateTime? Fecha(object? valor)
        {
            if (valor is DateTime fecha) return fecha;
            // Only non-negative doubles up to 2958465 are accepted, the range DateTime.FromOADate
            // turns into a date without throwing; anything else is not a date.
            if (valor is not double serial || double.IsNaN(serial) || serial < 0 || serial > 2958465) return null;
            return DateTime.FromOADate(serial);
        }

        /// <summary>si la columna trae fechas, según su primera celda con valor: un número que el calendario
        /// acepta en una celda sin formato de fecha es el número pelado y no se cuenta</summary>
        internal static bool EsColumnaDeFechas(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, int columna)
        {
            int columnaExcel = marco.PrimeraColumna + columna;
            for (int fila = marco.FilaEncabezado + 1; fila <= marco.UltimaFila; fila++)
            {
                object? valor = hoja.GetValue(fila, columnaExcel);
                if (PlanillaSelrovik.EsVacio(valor)) continue;
                // Only the first non-empty cell decides; a double counts only when its cell format
                // is a date format.
                return valor is DateTime || valor is double && EsFormatoDeFecha(hoja.Cells[fila, columnaExcel].Style.Numberformat.Format);
            }
            return false;
        }

        /// <summary>el valor como decimal, o null si no es un numero (fechas y textos no lo son)</summary>
        internal static decimal? Numero(object? valor)
        {
            try
            {
                // Conversion of a very large double or float to decimal throws OverflowException,
                // which is caught and turned into null.
                return valor switch
                {
                    double d when !double.IsNaN(d) && !double.IsInfinity(d) => Convert.ToDecimal(d),
                    float f when !float.IsNaN(f) && !float.IsInfinity(f) => Convert.ToDecimal(f),
                    decimal m => m,
                    int or long or short or byte or sbyte or uint or ushort or ulong => Convert.ToDecimal(valor, CultureInfo.InvariantCulture),
                    _ => null
                };
            }
            catch (OverflowException) { return null; }
        }

        /// <summary>
        /// The order of Entero and Decimal matters only in ClaseDe, where the two merge into
        /// Decimal and every other mix becomes Texto.
        /// </summary>
        private enum Clase
        {
            Texto,
            Entero,
            Decimal,
            Fecha,
            Logico
        }
    }
}
