/*
 * Reads the header and the first data rows of an imported file described by an ArchivosimpModel.
 * The file is either an Excel workbook, read from its first worksheet through EPPlus, or a
 * semicolon-separated text file in Windows-1252. Tipo chooses the reader case-insensitively, and
 * any other value gives an empty result. Header names come back upper-cased, with underscores for
 * spaces and no accents, while data cells are returned unchanged. Concab, Filacab and Filacom act
 * as 1-based row settings for both formats, and CalcularSaltear turns them into the number of
 * leading rows to skip before the data.
 */
using Comunes;
using OfficeOpenXml;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    // ============================================================
    // ImportacionesArchivoReader
    // Static helper para leer cabecera y filas de archivos importados.
    // Reutilizable por Servicio, Controlador y cualquier otra capa.
    // ============================================================
    public static class ImportacionesArchivoReader
    {
        public static string[] LeerCabecera(ArchivosimpModel archivo)
        {
            // A blank path or a missing file gives an empty header instead of an exception.
            if (string.IsNullOrWhiteSpace(archivo.Path) || !System.IO.File.Exists(archivo.Path))
                return Array.Empty<string>();

            return archivo.Tipo.ToUpperInvariant() switch
            {
                "EXCEL" => LeerCabeceraExcel(archivo),
                "CSV" or "TXT" => LeerCabeceraCsv(archivo),
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// Rows are read from the given path rather than from archivo.Path, with no existence
        /// check. A cantFilas of 0 or less removes the row limit.
        /// </summary>
        public static List<string[]> LeerFilas(ArchivosimpModel archivo, string path, int cantFilas = 20)
        {
            return archivo.Tipo.ToUpperInvariant() switch
            {
                "EXCEL" => LeerFilasExcel(archivo, path, cantFilas),
                "CSV" or "TXT" => LeerFilasCsv(archivo, path, cantFilas),
                _ => new List<string[]>()
            };
        }

        // ============================================================
        // Privados CSV / TXT
        // ============================================================

        private static string[] LeerCabeceraCsv(ArchivosimpModel archivo)
        {
            var allLines = System.IO.File.ReadAllLines(archivo.Path, System.Text.Encoding.GetEncoding(1252));
            if (allLines.Length == 0)
                return Array.Empty<string>();

            // Filacab is 1-based, so Filacab=3 picks index 2. A missing Filacab, or 0, picks the
            // first line.
            var lineaCab = archivo.Concab == 1 ? Math.Max(0, (archivo.Filacab ?? 1) - 1) : 0;
            return NormalizarCabecera(allLines[lineaCab].Split(';'));
        }

        private static List<string[]> LeerFilasCsv(ArchivosimpModel archivo, string path, int cantFilas)
        {
            var allLines = System.IO.File.ReadAllLines(path, System.Text.Encoding.GetEncoding(1252));
            var linesToSkip = CalcularSaltear(archivo);
            var filas = new List<string[]>();
            var count = 0;
            foreach (var line in allLines)
            {
                // Skipped lines are counted before they are split, so blank lines inside the
                // skipped range still use up the skip count.
                if (linesToSkip > 0) { linesToSkip--; continue; }

                var row = line.Split(';');
                // Blank rows are dropped and do not count toward cantFilas. This includes an empty
                // line, which splits into a single empty cell.
                if (EsFilaVacia(row)) continue;

                filas.Add(row);
                count++;
                if (cantFilas > 0 && count >= cantFilas) break;
            }
            return filas;
        }

        // ============================================================
        // Privados Excel
        // ============================================================

        private static string[] LeerCabeceraExcel(ArchivosimpModel archivo)
        {
            // EPPlus needs a license context before an ExcelPackage is opened, so each Excel
            // reader sets it first.
            ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            using var package = new ExcelPackage(new System.IO.FileInfo(archivo.Path!));
            var workSheet = package.Workbook.Worksheets[0];

            // Fila de cabecera: Concab=1 usa Filacab (int, default 1); en otro caso → fila 1
            var headerRow = archivo.Concab == 1 ? (archivo.Filacab ?? 1) : 1;
            // Dimension is null for an empty sheet, which gives zero columns and so an empty
            // header.
            var colCount = workSheet.Dimension?.End.Column ?? 0;

            var cab = new List<string>();
            for (int col = 1; col <= colCount; col++)
                cab.Add(FuncionesComunes.NNString(workSheet.Cells[headerRow, col].Text));

            return NormalizarCabecera(cab.ToArray());
        }

        private static List<string[]> LeerFilasExcel(ArchivosimpModel archivo, string path, int cantFilas)
        {
            ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            var filas = new List<string[]>();

            using var package = new ExcelPackage(new System.IO.FileInfo(path));
            var workSheet = package.Workbook.Worksheets[0];

            // Con cabecera y sin Filacom: empieza tras la cabecera; si no, Filacom explícita sobreescribe si > 0
            var startRow = CalcularSaltear(archivo) + 1;
            // Both branches end up at CalcularSaltear + 1. With Concab=1 and Filacab=2, data
            // starts at row 3; with Filacom=5, it starts at row 5.
            if (archivo.Concab == 1 && (archivo.Filacom ?? 0) == 0)
                startRow = Math.Max(startRow, (archivo.Filacab ?? 1) + 1);
            else if ((archivo.Filacom ?? 0) > 0)
                startRow = archivo.Filacom!.Value;

            var lastRow = workSheet.Dimension?.End.Row ?? 0;
            var colCount = workSheet.Dimension?.End.Column ?? 0;

            var count = 0;
            for (int row = startRow; row <= lastRow; row++)
            {
                // Each row gets colCount cells, with column 1 at index 0, so all rows read from
                // one sheet have the same width.
                var fila = new string[colCount];
                for (int col = 1; col <= colCount; col++)
                    fila[col - 1] = FuncionesComunes.NNString(workSheet.Cells[row, col].Text);

                if (EsFilaVacia(fila)) continue;

                filas.Add(fila);
                count++;
                if (cantFilas > 0 && count >= cantFilas) break;
            }
            return filas;
        }

        // ============================================================
        // Helpers internos
        // ============================================================

        private static int CalcularSaltear(ArchivosimpModel archivo)
        {
            // Filacom explícita → ya incluye las filas a saltear
            if (archivo.Filacom > 0)
                return archivo.Filacom.Value - 1;

            if (archivo.Concab == 1)
                return archivo.Filacab ?? 1;

            return 0;
        }

        /// <summary>
        /// The array is changed in place and then returned. For example, "Código Postal" becomes
        /// "CODIGO_POSTAL".
        /// </summary>
        private static string[] NormalizarCabecera(string[] cab)
        {
            for (int i = 0; i < cab.Length; i++)
                cab[i] = EliminarAcentos(cab[i].Replace(" ", "_")).ToUpperInvariant();
            return cab;
        }

        /// <summary>
        /// An array with no cells also counts as empty, because All over an empty range is true.
        /// </summary>
        private static bool EsFilaVacia(string[] row)
            => Enumerable.Range(0, row.Length).All(k => string.IsNullOrWhiteSpace(row[k]));

        private static string EliminarAcentos(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return texto;

            // FormD splits a letter such as "ñ" into a base letter and a combining mark. Dropping
            // NonSpacingMark characters keeps only "n", and FormC then recomposes whatever
            // remains.
            var normalized = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var c in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }
    }
}
