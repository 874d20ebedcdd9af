using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using OfficeOpenXml;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Motor de los colgados de importación: lee el archivo del proveedor y arma las filas con
    /// el criterio de los campos CAMPOSIMP.
    /// La diferencia: en vez de ejecutar, deja el plan en memoria para confirmar antes.
    /// </summary>
    internal static class ImportacionesMapeo
    {
        // los campos con coma (01,40) se leen en es-AR
        private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");

        public static Plan Armar(
            ArchivosimpModel archivo, string path, string tabla, string accion,
            IReadOnlyList<CamposimpModel> campos,
            IReadOnlyDictionary<string, string> pedidos,
            string? filtro = null,
            Func<string, string>? primerFk = null)
        {
            Plan plan = new()
            {
                Tabla = (tabla ?? "").Trim().ToUpperInvariant(),
                Accion = (accion ?? "").Trim().ToUpperInvariant(),
            };

            CamposimpModel? largo = campos.FirstOrDefault(c => c.Espk == 1);
            plan.ClaveColumna = (largo?.Campdb ?? "").Trim().ToUpperInvariant();

            // las columnas que no son parte de la clave
            foreach (CamposimpModel c in campos.Where(c => c.Espk != 1))
            {
                string col = (c.Campdb ?? "").Trim().ToUpperInvariant();
                if (col.Length > 0 && !plan.Columnas.Contains(col)) plan.Columnas.Add(col);
            }

            (string[] cabdeteValores, List<string[]> filas) = Leer(archivo, path);

            // la cabecera del archivo, por nombre normalizado
            Dictionary<string, int> indice = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < cabdeteValores.Length; i++)
            {
                // With repeated header names, the first column wins.
                if (cabdeteValores[i].Length > 0 && !indice.ContainsKey(cabdeteValores[i])) indice[cabdeteValores[i]] = i;
            }

            // una columna faltante es advertencia por CAMPO, no por fila
            foreach (CamposimpModel c in campos)
            {
                string col = Normalizar(c.Campo);
                // Fields with a formula or a constant value need no column in the file, so none is
                // warned about.
                bool calculado = !string.IsNullOrWhiteSpace(c.Formul) || c.Escons == 1;
                if (!calculado && col.Length > 0 && !indice.ContainsKey(col))
                {
                    plan.Advertencias.Add($"El archivo no tiene la columna {col}.");
                }
            }

            // las columnas de la clave, en orden
            List<string> clave = campos.Where(c => c.Espk == 1).Select(c => (c.Campdb ?? "").Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToList();

            int enArchivo = 0;
            foreach (string[] fila in filas)
            {
                enArchivo++;
                // Rows the filter rejects still count toward enArchivo, so Numero keeps the
                // position within the data rows.
                if (!CoincideFiltro(fila, filtro)) continue;
                try
                {
                    Dictionary<string, string> valores = new(StringComparer.OrdinalIgnoreCase);
                    foreach (CamposimpModel campo in campos)
                    {
                        string valor = ValorCampo(campo, nombre =>
                        {
                            // un número es la posición de la columna, contando desde 1
                            if (int.TryParse(nombre, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num) && num > 0)
                            {
                                // A number names a column by position from 1: "3" reads fila[2].
                                // Past the end of a short row it gives "" instead of failing.
                                return num - 1 < fila.Length ? fila[num - 1] ?? "" : "";
                            }
                            // A name not in the header, or past the end of this row, throws
                            // FormatException. ValorCampo catches this for a plain column read,
                            // but inside a formula it becomes the row's error.
                            if (!indice.TryGetValue(nombre, out int pos) || pos >= fila.Length)
                                throw new FormatException($"No está la columna {nombre}.");
                            return fila[pos] ?? "";
                        }, pedidos, primerFk);
                        // Blank values are left out of Valores, so the field stays absent instead
                        // of becoming "".
                        if (string.IsNullOrWhiteSpace(valor)) continue;
                        string col = (campo.Campdb ?? "").Trim().ToUpperInvariant();
                        if (col.Length > 0) valores[col] = valor.Trim();
                    }

                    List<string> partes = new();
                    foreach (string col in clave)
                    {
                        if (!valores.TryGetValue(col, out string? v) || v.Length == 0)
                        {
                            // If any key column is missing or empty, the row is left out of the
                            // plan with no warning and no error.
                            partes.Clear();
                            break;
                        }
                        partes.Add(v);
                    }
                    if (partes.Count == 0) continue;

                    // A compound key joins its parts with "|", in mapping order: "A1|20".
                    Fila f = new() { Numero = enArchivo, Clave = string.Join("|", partes) };
                    foreach (KeyValuePair<string, string> par in valores) f.Valores[par.Key] = par.Value;
                    plan.Filas.Add(f);
                }
                catch (Exception ex)
                {
                    // Any exception only marks this row with its message, and the rest of the file
                    // keeps going.
                    plan.Filas.Add(new Fila { Numero = enArchivo, Error = ex.Message });
                }
            }

            return plan;
        }

        private static bool CoincideFiltro(string[] fila, string? filtro)
        {
            if (string.IsNullOrWhiteSpace(filtro)) return true;
            // Rubros are joined with "+". A row matches if any cell contains any rubro,
            // case-insensitively, anywhere in its text.
            string[] rubros = filtro.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (rubros.Length == 0) return true;
            foreach (string celda in fila)
            {
                string c = (celda ?? "").ToUpperInvariant();
                foreach (string r in rubros)
                    if (c.Contains(r.ToUpperInvariant(), StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// El valor de un campo: el COMBINADO concatena los identificadores de su fórmula con
        /// «çç», el SQL arma una consulta, un campo sin columna del archivo queda vacío, y el
        /// FORMATO recorta/reemplaza DESPUÉS de leer la columna o de evaluar la fórmula.
        /// </summary>
        private static string ValorCampo(CamposimpModel campo, Func<string, string> celda, IReadOnlyDictionary<string, string> pedidos,
            Func<string, string>? primerFk)
        {
            string nombre = campo.Campo ?? "";
            bool combinado = nombre.Contains("COMBINADO", StringComparison.OrdinalIgnoreCase);
            bool sql = nombre.Contains("SQL", StringComparison.OrdinalIgnoreCase);

            // un campo constante arranca con su propio nombre; el resto, vacío
            string valor = campo.Escons == 1 ? nombre : "";
            bool conColumna = false;
            string columna = Normalizar(nombre.Replace("COLUMNA_", "", StringComparison.OrdinalIgnoreCase));
            if (!combinado && !sql && columna.Length > 0)
            {
                try
                {
                    string lo = celda(columna);
                    conColumna = true;
                    if (!string.IsNullOrEmpty(lo)) valor = lo;
                }
                catch (FormatException)
                {
                    // el archivo no trae la columna: el valor queda como estaba
                }
            }

            // la fórmula se evalúa aunque haya columna
            if (!string.IsNullOrWhiteSpace(campo.Formul))
            {
                string formula = campo.Formul.Trim();
                // Key into pedidos: Detimp_Numero, for example "4_12".
                string clavePedido = campo.Detimp.ToString() + "_" + campo.Numero.ToString();

                if (sql)
                {
                    valor = "SQL(" + SustituirArrobas(formula, celda) + ")";
                }
                else if (formula.Equals("FECHOY", StringComparison.OrdinalIgnoreCase))
                {
                    valor = DateTime.Today.ToString("d", EsAr);
                }
                else if (formula.Equals("REGEX", StringComparison.OrdinalIgnoreCase))
                {
                    // REGEX always yields an empty value here.
                    valor = "";
                }
                else if (formula.Equals("PRIMERFK", StringComparison.OrdinalIgnoreCase))
                {
                    valor = primerFk?.Invoke(campo.Campdb ?? "") ?? "";
                }
                else if (formula.Equals("BUSCAFK", StringComparison.OrdinalIgnoreCase)
                      || formula.Equals("PIDEVAL", StringComparison.OrdinalIgnoreCase))
                {
                    // los valores que pide el mapeo se preguntan una sola vez, en la pantalla
                    valor = pedidos.TryGetValue(clavePedido, out string? p) ? p : "";
                }
                else if (formula.Contains('&'))
                {
                    valor = ImportacionesFormula.Concatenar(formula, id => LeerIdentificador(id, celda, combinado));
                }
                else
                {
                    valor = ImportacionesFormula.Texto(ImportacionesFormula.Evaluar(formula, id =>
                    {
                        if (id.Equals("BUSCAFK", StringComparison.OrdinalIgnoreCase)
                         || id.Equals("PIDEVAL", StringComparison.OrdinalIgnoreCase))
                        {
                            // Inside an arithmetic formula the requested value must parse as a
                            // number, or the row fails.
                            if (!pedidos.TryGetValue(clavePedido, out string? p)
                             || !ImportacionesFormula.TryParse(p, out decimal d))
                                throw new FormatException($"Falta el valor de {campo.Campdb}.");
                            return d;
                        }
                        if (id.Equals("PRIMERFK", StringComparison.OrdinalIgnoreCase))
                        {
                            string v = primerFk?.Invoke(campo.Campdb ?? "") ?? "";
                            if (!ImportacionesFormula.TryParse(v, out decimal d))
                                throw new FormatException($"La primera referencia de {campo.Campdb} no es un número.");
                            return d;
                        }
                        string texto = LeerIdentificador(id, celda, false);
                        if (!ImportacionesFormula.TryParse(texto, out decimal dato))
                            throw new FormatException($"\"{texto}\" en {id} no es un número.");
                        return dato;
                    }));
                }
            }

            // sin columna, el FORMATO se lee del valor de fórmula, no dos veces de la celda vacía
            if (!string.IsNullOrWhiteSpace(campo.Format) && (conColumna || combinado || !string.IsNullOrWhiteSpace(campo.Formul)))
            {
                // The formatted value for a column field is read again from the cell, so anything
                // the formula produced is discarded. For a COMBINADO it formats the joined value
                // that still holds the «çç» separators.
                string deLaColumna = conColumna && !combinado ? celda(columna) : valor;
                valor = DarFormato(campo.Format, deLaColumna);
            }

            // el separador «çç» de los combinados no queda en el valor
            return valor.Replace("çç", "", StringComparison.Ordinal);
        }

        private static string LeerIdentificador(string id, Func<string, string> celda, bool conSeparador)
        {
            string nombre = id.ToUpperInvariant().Replace("COLUMNA_", "", StringComparison.OrdinalIgnoreCase);
            string valor = celda(Normalizar(nombre));
            // The trailing «çç» marks part boundaries in a COMBINADO so that FORMATO S can replace
            // them. Any left over are stripped at the end.
            return conSeparador ? valor + "çç" : valor;
        }

        private static string SustituirArrobas(string formula, Func<string, string> celda)
        {
            string[] partes = formula.Split('@');
            if (partes.Length <= 1) return formula;
            StringBuilder sb = new(partes[0]);
            // A name after "@" ends at the first of these characters. "@PRECIO)" substitutes the
            // PRECIO cell and keeps ")".
            char[] corte = [' ', ',', ')', '=', '\r', '\n', '\t'];
            for (int i = 1; i < partes.Length; i++)
            {
                string parte = partes[i];
                int fin = parte.Length;
                for (int j = 0; j < parte.Length; j++)
                    if (Array.IndexOf(corte, parte[j]) >= 0) { fin = j; break; }
                string nombre = parte[..fin].Trim();
                sb.Append(nombre.Length == 0 ? "" : LeerIdentificador(nombre, celda, false));
                sb.Append(parte[fin..]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Los codificados del FORMATO, sobre el valor ya concatenado:
        /// R replace, TR recorte desde la aparición, S cola.
        /// </summary>
        private static string DarFormato(string strFormato, string valCampo)
        {
            foreach (string codigo in strFormato.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int par = codigo.LastIndexOf('(');
                // A code is skipped unless it has a type before the last "(" and ends in ")".
                if (par <= 0 || !codigo.EndsWith(')')) continue;
                string tipo = codigo[..par].Trim().ToUpperInvariant();
                string[] args = codigo[(par + 1)..^1].Split(',');
                for (int i = 0; i < args.Length; i++) args[i] = args[i].Trim().Trim('"');

                switch (tipo)
                {
                    case "R": // Reemplazar,Valor
                        if (args.Length < 2) break;
                        valCampo = valCampo.Replace(args[0], args[1], StringComparison.Ordinal);
                        break;
                    case "TR": // Recorte desde Desde,Cantidad
                        if (args.Length < 2) break;
                        int desde = valCampo.IndexOf(args[0], StringComparison.Ordinal);
                        if (desde >= 0 && int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cant))
                        {
                            // Removes cant characters starting where args[0] first appears,
                            // clipped at the end of the value. With "ABC-123" and TR("-",2) this
                            // gives "ABC3".
                            int hasta = Math.Min(valCampo.Length, desde + cant);
                            valCampo = valCampo.Remove(desde, hasta - desde);
                        }
                        else
                        {
                            // The separator is missing or the count is not an integer, so this
                            // throws and the whole row is reported as an error.
                            throw new FormatException($"No se pudo recortar \"{valCampo}\".");
                        }
                        break;
                    case "S": // Sacar Caracter
                        if (args.Length < 1 || args[0].Length == 0) break;
                        // S turns each «çç» into the given text and then trims that text's first
                        // character from the end. With args "-" and "AççBçç" this gives "A-B".
                        valCampo = valCampo.Replace("çç", args[0], StringComparison.Ordinal).TrimEnd(args[0][0]);
                        break;
                }
            }
            return valCampo;
        }

        /// <summary>
        /// TIPO decide el lector, sin heurística: Excel o CSV/TXT.
        /// Devuelve (cabecera, filas de datos).
        /// </summary>
        private static (string[] Cabecera, List<string[]> Filas) Leer(ArchivosimpModel archivo, string path)
        {
            string tipo = (archivo.Tipo ?? "").Trim().ToUpperInvariant();
            IReadOnlyList<string[]> todas = tipo switch
            {
                "EXCEL" => LeerExcel(path),
                "CSV" or "TXT" => LeerCsv(path),
                _ => throw new InvalidOperationException($"El tipo de archivo {archivo.Tipo} no se importa por columnas."),
            };

            // Index of the first data row, 0-based. With a header at Filacab 3 data starts at
            // index 3, the row after it. Filacom overrides this when positive.
            int comienzo = archivo.Concab != 1 ? 0 : archivo.Filacab is null || archivo.Filacab <= 0 ? 1 : archivo.Filacab.Value;
            if (archivo.Filacom is > 0) comienzo = archivo.Filacom.Value;
            if (todas.Count == 0) return (Array.Empty<string>(), new List<string[]>());

            // la cabecera es la fila Filacab, contada desde 1; sin Filacab, la primera
            int iCabdete = archivo.Concab == 1 ? Math.Max(0, (archivo.Filacab ?? 1) - 1) : -1;
            // A header with no Filacab (or 0) is taken as the first row, index 0.
            if ((archivo.Filacab ?? 0) == 0 && archivo.Concab == 1) iCabdete = 0;
            string[] cabdete = iCabdete >= 0 && iCabdete < todas.Count
                ? todas[iCabdete].Select(Normalizar).ToArray()
                : Array.Empty<string>();

            List<string[]> filas = new();
            for (int i = 0; i < todas.Count; i++)
            {
                if (i < comienzo) continue;
                // Rows where every cell is blank are dropped, but enArchivo in Armar counts only
                // the rows kept, so a row's Numero is its position among non-empty data rows.
                if (todas[i].All(string.IsNullOrWhiteSpace)) continue;
                filas.Add(todas[i]);
            }
            return (cabdete, filas);
        }

        private static List<string[]> LeerExcel(string path)
        {
            // EPPlus requires a license context to be set before it opens a package.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using ExcelPackage paquete = new(new FileInfo(path));
            // Only the first worksheet is read.
            var hoja = paquete.Workbook.Worksheets[0];
            int filas = hoja.Dimension?.End.Row ?? 0;
            int cols = hoja.Dimension?.End.Column ?? 0;
            List<string[]> todas = new();
            for (int r = 1; r <= filas; r++)
            {
                string[] fila = new string[cols];
                for (int c = 1; c <= cols; c++)
                    fila[c - 1] = TextoCelda(hoja.Cells[r, c].Value);
                todas.Add(fila);
            }
            return todas;
        }

        private static List<string[]> LeerCsv(string path)
        {
            List<string[]> todas = new();
            // las listas vienen en CP1252
            foreach (string l in File.ReadLines(path, Encoding.GetEncoding(1252)))
                todas.Add(l.Split(';'));
            return todas;
        }

        /// <summary>
        /// El texto de una celda: números con la cultura es-AR y fechas en formato corto.
        /// </summary>
        private static string TextoCelda(object? valor) => valor switch
        {
            null => "",
            double numero => numero.ToString(EsAr),
            decimal numero => numero.ToString(EsAr),
            float numero => numero.ToString(EsAr),
            DateTime fecha => fecha.ToString("d", EsAr),
            _ => Convert.ToString(valor, EsAr)?.Trim() ?? "",
        };

        /// <summary>
        /// Nombre comparable: los espacios pasan a «_», sin tildes y en mayúsculas, para que
        /// la cabecera del archivo y el mapeo coincidan.
        /// </summary>
        internal static string Normalizar(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            string sin = texto.Trim().Replace(' ', '_');
            // quitar la tilde de la letra, conservando el nombre
            string descompuesto = sin.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new(descompuesto.Length);
            foreach (char letra in descompuesto)
            {
                // Dropping the combining marks turns "Código" into "CODIGO", so a header with or
                // without accents matches the mapping.
                if (char.GetUnicodeCategory(letra) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(letra);
            }
            // de vuelta a FormC, para que una misma letra tenga una sola representación
            return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        internal sealed class Plan
        {
            public string Tabla { get; init; } = "";
            public string Accion { get; init; } = "";
            public string ClaveColumna { get; set; } = "";
            public List<string> Columnas { get; } = [];
            public List<string> Advertencias { get; } = [];
            public List<Fila> Filas { get; } = [];
        }

        internal sealed class Fila
        {
            public int Numero { get; init; }

            /// <summary>
            /// Una fila que no se pudo armar — columna que no está o fórmula mal escrita — se
            /// informa con su error; no aborta todo el plan.
            /// </summary>
            public string? Error { get; init; }

            public string Clave { get; init; } = "";
            public Dictionary<string, string> Valores { get; } = new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
