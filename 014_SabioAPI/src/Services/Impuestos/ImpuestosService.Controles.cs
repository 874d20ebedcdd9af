/*
 * Builds a tax obligation's export file for one period and then checks the produced text against
 * the system's own records. ArmarArchivoAsync merges the caller's filter values with the period
 * values that PonerPeriodo places in the export's date, year and month entries, then asks the
 * export service for the file. ControlarAsync runs the checks: row count and column totals
 * (through Medir, SumarColumna and Coincide), CUITs read from the database, lost characters, fixed
 * line widths and UTF-8 byte lengths. ArchivosUsados decides which of the export's files these
 * checks consider, and CodificacionActual uses the same choice.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;
using System.Text;

namespace SabioAPI.Services.Impuestos
{
    public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
    {
        /* Arma el archivo, con los campos del período y la codificación elegida. */
        private async Task<(ExportacionCombinadaResponse? Archivo, ExportacionDetalleDTO? Detalle, string? Error)> ArmarArchivoAsync(
            ImpuestosObligacionDTO o, DateTime desde, DateTime hasta,
            Dictionary<string, string> cargados, string? codificacion, bool recordar)
        {
            // The obligation must have an export assigned; if Exportacion is null, reading Value
            // throws instead of returning an error.
            var detalle = await exportaciones.ObtenerDetalleAsync(o.Exportacion!.Value);

            if (detalle == null)
                return (null, null, "La exportación asociada ya no existe.");

            // Keys are compared case-insensitively, so a period value overwrites a loaded value
            // whose key differs only in letter case.
            var filtros = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            // A null set of loaded values is treated as empty.
            foreach (var (key, valor) in cargados ?? new Dictionary<string, string>())
                filtros[key] = valor;

            // The period is written after the loaded values, so it wins when both use the same
            // key.
            PonerPeriodo(detalle, filtros, desde, hasta);

            // A combined export asks for file number 0 and Combinar true. Otherwise it asks for
            // the obligation's file number, or 0 when the obligation has none.
            var resultado = await exportaciones.ExportarArchivoAsync(o.Exportacion.Value, new ExportarArchivoRequestDTO
            {
                Filtros = filtros,
                Combinar = detalle.Combexp == true,
                NroArchivo = detalle.Combexp == true ? 0 : (o.ExportacionArchivo ?? 0),
                Codificacion = codificacion,
                RecordarCodificacion = recordar
            });

            // The detail is returned even on failure. A blank error message is replaced with a
            // generic one, so the caller always gets text to show.
            return resultado.Success
                ? (resultado, detalle, null)
                : (null, detalle, string.IsNullOrWhiteSpace(resultado.ErrorMessage) ? "No se pudo generar el archivo." : resultado.ErrorMessage);
        }

        /*
         * La exportación pide el mes con sus propios campos: las fechas desde y hasta, el año y el mes.
         * Los reconoce por el nombre, aunque cada obligación los llame de manera distinta.
         */
        private static void PonerPeriodo(ExportacionDetalleDTO detalle, Dictionary<string, object?> filtros, DateTime desde, DateTime hasta)
        {
            // Date entries are ordered by Numero, so "first" below means first by position in the
            // export.
            var fechas = detalle.Entradas.Where(e => TipoDe(e) == TipoEntradaFecha).OrderBy(e => e.Numero).ToList();

            // The start is the first date whose key or name contains "desde" or "inicio"; failing
            // that, the first date that does not name an end. For example, with "fecha_a" and
            // "fecha_hasta", the start is fecha_a and the end is fecha_hasta. With a single
            // unnamed date, only the start is filled.
            var inicio = fechas.FirstOrDefault(e => Nombra(e, "desde", "inicio")) ?? fechas.FirstOrDefault(e => !Nombra(e, "hasta", "fin"));
            var fin    = fechas.FirstOrDefault(e => Nombra(e, "hasta", "fin")) ?? fechas.FirstOrDefault(e => e != inicio);

            if (inicio != null) filtros[inicio.Key] = desde;
            if (fin != null) filtros[fin.Key] = hasta;

            // Year and month both come from desde, so a range that spans two months is labelled
            // with its starting month.
            foreach (var e in detalle.Entradas.Where(e => TipoDe(e) == TipoEntradaAno)) filtros[e.Key] = desde.Year;
            foreach (var e in detalle.Entradas.Where(e => TipoDe(e) == TipoEntradaMes)) filtros[e.Key] = desde.Month;
        }

        /* La codificación del archivo usado; ninguna para el tipo 3. */
        private static string? CodificacionActual(ExportacionDetalleDTO detalle, ImpuestosObligacionDTO o)
        {
            // Only the first used file decides. For a combined export, that is the export's first
            // file.
            var archivo = ArchivosUsados(detalle, o).FirstOrDefault();

            // Null is also returned when the export has no files.
            if (archivo == null || archivo.Tipo == 3)
                return null;

            // La de la exportación; si no, la que corresponde por defecto al tipo.
            return CodificacionesDeTexto.Normalizar(detalle.Codificacion) ?? CodificacionesDeTexto.PorDefecto(archivo.Tipo);
        }

        /// <summary>
        /// A Tipo that is null or not numeric counts as 0.
        /// </summary>
        private static int TipoDe(EntradaExportacionDTO e) => int.TryParse(e.Tipo, out var tipo) ? tipo : 0;

        /// <summary>
        /// Matching is ordinal, on the key and the name after Normal. Any one word found in either
        /// is enough.
        /// </summary>
        private static bool Nombra(EntradaExportacionDTO e, params string[] palabras) =>
            palabras.Any(p => Normal(e.Key).Contains(p, StringComparison.Ordinal) || Normal(e.Nombre).Contains(p, StringComparison.Ordinal));

        /// <summary>
        /// Date, year and month entries make up the period. They are excluded from the extra
        /// entries and their presence is checked below.
        /// </summary>
        private static bool EsDelPeriodo(EntradaExportacionDTO e)
        {
            var tipo = TipoDe(e);
            return tipo is TipoEntradaFecha or TipoEntradaAno or TipoEntradaMes;
        }

        /*
         * Lo que quedó en la página de la exportación y no es el período: las entradas que se pueden
         * llenar, sin botones, espacios, grillas, etiquetas ni imágenes.
         */
        private static List<ImpuestosEntradaDTO> EntradasExtra(ExportacionDetalleDTO detalle) =>
            detalle.Entradas
                .Where(e => !EsDelPeriodo(e)
                    && TipoDe(e) is not (TipoEntradaBoton or TipoEntradaEspacio or TipoEntradaGrilla or >= TipoEntradaEtiqueta and <= TipoEntradaImagen))
                .OrderBy(e => e.Numero)
                .Select(e => new ImpuestosEntradaDTO
                {
                    Key = e.Key,
                    Nombre = e.Nombre,
                    Tipo = TipoDe(e),
                    Valor = e.Valdef,
                    Opcional = e.Opcion == true
                })
                .ToList();

        /*
         * Los controles del archivo antes de presentarlo: que pida el período, que filas y total
         * coincidan con los movimientos, que los CUIT sean válidos, que no se hayan perdido letras
         * y que las líneas tengan el largo que corresponde.
         */
        private static async Task<List<ImpuestosControlDTO>> ControlarAsync(
            SabioDbContext.SabioDbContext db, ImpuestosObligacionDTO o, ExportacionDetalleDTO detalle, string? texto,
            int cantidad, decimal importe, decimal bruto, DateTime desde, DateTime hasta,
            CancellationToken ct, string? codificacion = null)
        {
            // Checks are appended in a fixed order. Each one carries Ok and, on failure, a Detalle
            // that the user can read.
            var controles = new List<ImpuestosControlDTO>();
            var usados = ArchivosUsados(detalle, o);
            // Without text there is nothing to measure. Only the period check and the CUIT check
            // can then be produced.
            var medicion = texto == null ? null : Medir(usados, texto);

            // This check is added only when it fails. An export with period entries gets no entry
            // here.
            if (!detalle.Entradas.Any(EsDelPeriodo))
                controles.Add(new ImpuestosControlDTO
                {
                    Texto = "La exportación pide el período",
                    Ok = false,
                    Detalle = "No tiene fechas para pedirle: revisá que traiga sólo este mes."
                });

            // Declaracion obligations skip the row and total checks.
            if (medicion != null && o.Tipo != "Declaracion")
            {
                // The first summed column that matches the amount or the gross base is preferred.
                // If none matches, the column whose absolute sum is closest to the absolute amount
                // is shown in the message.
                var columna = medicion.Sumas.FirstOrDefault(c => Coincide(c.Suma, importe, bruto, cantidad))
                              ?? medicion.Sumas.OrderBy(c => Math.Abs(Math.Abs(c.Suma) - Math.Abs(importe))).FirstOrDefault();

                var totalOk = columna != null && Coincide(columna.Suma, importe, bruto, cantidad);
                // The row check also passes when the total matches, because one movement can span
                // several lines. Example: 12 lines for 10 movements with a matching total gives Ok
                // true with an explanatory Detalle.
                var filasOk = medicion.Filas == cantidad;

                controles.Add(new ImpuestosControlDTO
                {
                    Texto = "Las filas coinciden con los movimientos",
                    Ok = filasOk || totalOk,
                    Detalle = filasOk
                        ? null
                        : totalOk
                            ? $"Son {medicion.Filas} filas para {cantidad} movimientos: uno puede ir en varias filas."
                            : $"El archivo tiene {medicion.Filas} y el sistema, {cantidad}."
                });

                // The total check is skipped when no column could be summed.
                if (columna != null)
                    controles.Add(new ImpuestosControlDTO
                    {
                        Texto = "El total coincide con los movimientos",
                        Ok = totalOk,
                        Detalle = totalOk
                            ? null
                            : $"El sistema da $ {importe.ToString("#,0.00", Ar)} y la columna más parecida ({columna.Campo}) suma $ {columna.Suma.ToString("#,0.00", Ar)}."
                    });
            }

            if (o.Tipo != "Declaracion")
            {
                // CUITs are read from the database records for the period, not from the file text.
                var cuits = await CuitsDelPeriodoAsync(db, o, desde, hasta, ct);
                // Duplicates are removed, and the message lists at most the first five invalid
                // values.
                var invalidos = cuits.Where(c => !CuitValido(c)).Distinct().ToList();

                controles.Add(new ImpuestosControlDTO
                {
                    Texto = "Todos los CUIT son válidos",
                    Ok = invalidos.Count == 0,
                    Detalle = invalidos.Count == 0 ? null : "Para revisar: " + string.Join(", ", invalidos.Take(5)) + "."
                });
            }

            // Without text, the checks that read file lines cannot run.
            if (texto == null)
                return controles;

            var lineas = PartirLineas(texto);

            if (o.Tipo == "Declaracion")
                controles.Add(new ImpuestosControlDTO
                {
                    Texto = "El archivo trae datos",
                    Ok = lineas.Count > 0,
                    Detalle = lineas.Count > 0 ? null : "Salió vacío."
                });

            // Lines are counted, not characters. A line with three "?" counts once.
            var conPregunta = lineas.Count(l => l.Contains('?'));

            controles.Add(new ImpuestosControlDTO
            {
                Texto = "Sin letras perdidas",
                Ok = conPregunta == 0,
                Detalle = conPregunta == 0
                    ? null
                    : (conPregunta == 1 ? "1 línea tiene" : $"{conPregunta} líneas tienen")
                      + " un «?» donde había una ñ o un acento. Si el organismo acepta acentos, probá con otra codificación."
            });

            // A set is used because a combined export can have several fixed-width files with
            // different widths. Files of other types add no width.
            var anchos = usados.Where(a => a.Tipo == 1).Select(a => AnchoDe(a)).ToHashSet();

            if (anchos.Count > 0 && lineas.Count > 0)
            {
                // A line passes if its length equals any one of the allowed widths.
                var malas = lineas.Where(l => !anchos.Contains(l.Length)).ToList();

                controles.Add(new ImpuestosControlDTO
                {
                    Texto = "Todas las líneas tienen el largo correcto",
                    Ok = malas.Count == 0,
                    Detalle = malas.Count == 0
                        ? null
                        : (malas.Count == 1 ? "1 línea no mide " : $"{malas.Count} líneas no miden ") + string.Join(" ni ", anchos) + " caracteres."
                });
            }

            // The pattern binds to codificacion only, so this runs when there are fixed widths and
            // the encoding is either UTF-8 variant.
            if (anchos.Count > 0 && codificacion is "UTF-8" or "UTF-8-BOM")
            {
                // A line with any non-ASCII character has more bytes than characters. For example,
                // "año" is 3 characters but 4 bytes.
                var masLargas = lineas.Count(l => Encoding.UTF8.GetByteCount(l) != l.Length);

                if (masLargas > 0)
                    controles.Add(new ImpuestosControlDTO
                    {
                        Texto = "Las columnas no se corren por los acentos",
                        Ok = false,
                        Detalle = (masLargas == 1 ? "1 línea queda más larga" : $"{masLargas} líneas quedan más largas")
                                  + " en bytes: en UTF-8 una ñ o un acento ocupan dos. Confirmá si el organismo cuenta bytes o caracteres."
                    });
            }

            return controles;
        }

        private static async Task<List<string>> CuitsDelPeriodoAsync(SabioDbContext.SabioDbContext db, ImpuestosObligacionDTO o, DateTime desde, DateTime hasta, CancellationToken ct)
        {
            // Without an entity there are no CUITs, so the CUIT check passes.
            if (o.Sinpentidad == null)
                return [];

            // Deleted records are left out.
            var q = db.Sinps.Where(e => e.Sinpentidadid == o.Sinpentidad && !e.Isdeleted);

            // Subentity and modality narrow the query only when the obligation sets them.
            if (o.Sinpsubentidad != null) q = q.Where(e => e.Sinpsubentidadid == o.Sinpsubentidad);
            if (o.Sinpmodalidad != null) q = q.Where(e => e.Sinpmodalidadid == o.Sinpmodalidad);

            // The date filter applies only when Sinpmes is "on"; otherwise every record for the
            // entity counts. Both bounds are converted to dates and compared inclusively, so the
            // whole last day is included.
            if (o.Sinpmes == "on")
                q = q.Where(e => e.Fecha != null && e.Fecha >= DateOnly.FromDateTime(desde) && e.Fecha <= DateOnly.FromDateTime(hasta));

            return await q.Select(e => e.Contribuyente).ToListAsync(ct);
        }

        /* Los archivos que entran en el control: todos si la exportación se combina; si no, el de la obligación o el primero. */
        private static List<ArchivoExportacionDTO> ArchivosUsados(ExportacionDetalleDTO detalle, ImpuestosObligacionDTO o)
        {
            // A combined export uses all of its files, in their stored order.
            if (detalle.Combexp == true)
                return detalle.Archivos;

            // A missing or unmatched file number falls back to the first file.
            var elegido = detalle.Archivos.FirstOrDefault(a => a.Numero == o.ExportacionArchivo)
                          ?? detalle.Archivos.FirstOrDefault();

            return elegido != null ? [elegido] : [];
        }

        /* Si suma algo parecido al importe o a la base, el archivo tiene lo que el sistema cree. */
        private static bool Coincide(decimal suma, decimal importe, decimal bruto, int cantidad)
        {
            // Redondeos: cada importe se pasa a texto con dos decimales y se vuelve a sumar.
            var margen = 0.005m * Math.Max(1, cantidad);

            // Signs are ignored and the tolerance grows with the number of movements. Example:
            // with 4 movements the margin is 0.02, so 999.99 matches 1000. With 0 movements the
            // margin is still 0.005.
            return Math.Abs(Math.Abs(suma) - Math.Abs(importe)) <= margen
                || Math.Abs(Math.Abs(suma) - Math.Abs(bruto)) <= margen;
        }

        /*
         * Separa cada línea con las salidas del último archivo usado: su ancho en fijo, su separador en
         * variable, y suma cada columna numérica.
         */
        private static Medicion Medir(List<ArchivoExportacionDTO> usados, string texto)
        {
            // The row count of the result covers the lines that were measured, not necessarily
            // every line.
            var lineas = PartirLineas(texto);
            // Only the last used file defines the columns, even in a combined export.
            var archivo = usados.LastOrDefault();

            // With no file, every line counts as a row and there are no sums, so no total check is
            // added.
            if (archivo == null)
                return new Medicion(lineas.Count, []);

            var salidas = Salidas(archivo);

            List<List<string>> filas;

            if (archivo.Tipo == 2)
            {
                // Separated files default to a comma when no separator is set.
                var separador = string.IsNullOrEmpty(archivo.Separa) ? "," : archivo.Separa;

                // The first line is skipped as a header unless Sincab is true. Each cell is
                // trimmed of quotes and spaces before summing.
                filas = lineas
                    .Skip(archivo.Sincab == true ? 0 : 1)
                    .Select(l => l.Split(separador, StringSplitOptions.None).Select(c => c.Trim('"', ' ')).ToList())
                    .ToList();
            }
            else
            {
                var ancho = AnchoDe(archivo);
                // With several files, only lines whose length equals this file's width are split,
                // so lines from the other files do not distort the sums.
                var medibles = usados.Count > 1 ? lineas.Where(l => l.Length == ancho).ToList() : lineas;

                filas = medibles.Select(l => PartirPorAncho(l, salidas)).ToList();
            }

            var sumas = new List<ColumnaSumada>();
            var conDecimales = new List<ColumnaSumada>();

            for (var c = 0; c < salidas.Count; c++)
            {
                // Columns that hold anything but numbers yield no sum and are left out.
                var suma = SumarColumna(filas, c);

                if (suma == null)
                    continue;

                var nombre = salidas[c].Campo?.Trim() ?? string.Empty;

                // Columns written with a point or comma are taken as they are. Plain digit columns
                // are offered twice, raw and divided by 100, to cover two implied decimals:
                // "12345" gives both 12345 and 123.45.
                if (suma.Value.SePunteo)
                    sumas.Add(new ColumnaSumada(nombre, suma.Value.Suma));
                else
                {
                    conDecimales.Add(new ColumnaSumada(nombre, suma.Value.Suma));
                    conDecimales.Add(new ColumnaSumada(nombre, suma.Value.Suma / 100));
                }
            }

            // The candidates with both readings are used only when no column had a point or comma.
            return new Medicion(filas.Count, sumas.Count > 0 ? sumas : conDecimales);
        }

        /*
         * Suma lo que una columna trae como número y deja anotado si algún valor venía con punto o coma.
         * Si la columna trae algo que no es un número, no hay suma.
         */
        private static (decimal Suma, bool SePunteo)? SumarColumna(List<List<string>> filas, int columna)
        {
            var total = 0m;
            var sumo = false;
            var punteados = false;

            foreach (var fila in filas)
            {
                // A row too short to reach this column counts as blank.
                var texto = columna < fila.Count ? fila[columna].Trim() : string.Empty;

                // Blank cells are skipped rather than read as zero.
                if (texto.Length == 0)
                    continue;

                // One cell with any character other than digits, point, comma or minus, or one
                // that LeerImporte cannot read, discards the whole column.
                if (!texto.All(c => char.IsDigit(c) || c is ',' or '-' or '.') || !LeerImporte(texto, out var valor))
                    return null;

                total += valor;
                sumo = true;
                punteados |= texto.Contains('.') || texto.Contains(',');
            }

            // A column with only blank cells has no sum.
            return sumo ? (total, punteados) : null;
        }

        private static List<string> PartirPorAncho(string linea, List<SalidaExportacionDTO> salidas)
        {
            var partes = new List<string>(salidas.Count);
            // Each field starts where the previous one ended, so the output widths must follow the
            // column order.
            var desde = 0;

            foreach (var salida in salidas)
            {
                var ancho = AnchoDe(salida);
                // Short lines give a cut or empty piece instead of throwing. With widths 3 and 5,
                // "abcdef" splits into "abc" and "def".
                partes.Add(desde >= linea.Length ? string.Empty : linea.Substring(desde, Math.Min(ancho, linea.Length - desde)));
                desde += ancho;
            }

            return partes;
        }
    }
}
