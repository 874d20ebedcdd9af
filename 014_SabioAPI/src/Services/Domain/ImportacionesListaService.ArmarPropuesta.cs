/*
 * Turns a supplier file that has already been read into sheets into a price-update proposal.
 * ElegirCruce picks the rubro and the matching key: the operator's scope or rubro comes first,
 * then a rubro the file names, then the clear leader by hit count. It also keeps the sheets that
 * clear a hit threshold and merges their rows by code. Armar sorts each row into cambia, igual,
 * no_esta or ambiguo, settles several file codes that point at one article, orders the rows and
 * writes a Spanish explanation. NombreProveedor and NombreRubro derive a draft name from the file
 * and rubro text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
    /// <summary>Actualiza precios en artículos a partir de un archivo del proveedor.</summary>
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        /// <summary>
        /// Matches each file row to the joined articles and classifies it, then handles groups of
        /// rows that hit the same article, sorts the rows and builds the explanation and the
        /// totals. Only the destination field's value is compared and proposed.
        /// </summary>
        private static ListaPreciosPropuestaDTO Armar(
            string archivo, string detalleHojas, Deteccion det, ListaPreciosPedido pedido,
            RubroResuelto rubro, Uniones uniones, string claveUsada,
            string inferencia, string notaClave)
        {
            var filas = new List<ListaPreciosFilaDTO>();
            // Codes are trimmed and upper-cased before this ordinal set, so " ab1" and "AB1" count
            // as one code. The first occurrence wins, and later ones are skipped without adding to
            // repetidas.
            var codigosVistos = new HashSet<string>(StringComparer.Ordinal);
            int repetidas = 0;
            foreach (var o in det.Filas)
            {
                string codigo = o.Codigo.Trim().ToUpperInvariant();
                if (codigo.Length == 0 || !codigosVistos.Add(codigo)) continue;
                // When the code has no join, hit is null and the empty list sends the row to
                // no_esta.
                uniones.PorCodigo.TryGetValue(codigo, out var hit);
                var cs = hit?.Articulos ?? new List<ArticuloLite>();
                // A factor of zero would zero every price, so it is treated as 1. Example: price
                // 100 with factor 1.21 gives 121.
                decimal nuevo = o.Precio * (pedido.Factor == 0 ? 1m : pedido.Factor);

                if (cs.Count == 0)
                {
                    filas.Add(new ListaPreciosFilaDTO
                    {
                        CodigoProveedor = o.Codigo, Estado = "no_esta", Despues = nuevo,
                        Descripcion = "No está en artículos", TextoArchivo = o.Texto, Linea = o.Linea,
                    });
                    continue;
                }
                // Several articles share the code, so nothing is written. Each candidate carries
                // its current destination value so the operator can choose.
                if (cs.Count > 1)
                {
                    filas.Add(new ListaPreciosFilaDTO
                    {
                        CodigoProveedor = o.Codigo, Estado = "ambiguo", Despues = nuevo,
                        Descripcion = "Hay " + cs.Count + " artículos con este código",
                        UnidoPor = hit.Via, TextoArchivo = o.Texto, Linea = o.Linea,
                        Candidatos = cs.Select(a => new ListaPreciosCandidatoDTO
                        {
                            Codigo = a.Codigo, Descripcion = Vacio(a.Descri), Valor = Valor(a, pedido.CampoDestino),
                        }).ToList(),
                    });
                    continue;
                }

                var item = cs[0];
                decimal? antes = Valor(item, pedido.CampoDestino);
                // The tolerance absorbs decimal noise: 10.00005 against 10 counts as igual. A null
                // current value always makes the row cambia.
                bool igual = antes.HasValue && Math.Abs(antes.Value - nuevo) < 0.0001m;
                // A non-null result from PrecioInvalido is shown to the operator, and the row
                // becomes ambiguo instead of cambia, so it is not counted as a change.
                string mal = PrecioInvalido(pedido.CampoDestino.ToUpperInvariant(), nuevo);
                filas.Add(new ListaPreciosFilaDTO
                {
                    CodigoProveedor = o.Codigo,
                    CodigoInterno = item.Codigo,
                    Descripcion = mal == null ? item.Descri : item.Descri + " · el precio del archivo " + mal + ", no se escribe",
                    Rubro = Vacio(item.RubroNombre), Subrubro = Vacio(item.SubrubroNombre),
                    Marca = Vacio(item.MarcaNombre), Modelo = Vacio(item.ModeloNombre),
                    Estado = mal != null ? "ambiguo" : (igual ? "igual" : "cambia"),
                    Antes = antes, Despues = nuevo,
                    UnidoPor = hit.Via, TextoArchivo = o.Texto, Linea = o.Linea,
                });
            }

            // Dos o más códigos del archivo en el mismo artículo.
            // Si todos traen el MISMO precio es una fila repetida y se consolida en una sola.
            // Sólo si los precios difieren interesa preguntar, y hay dos formas de salir:
            //  · uno de ellos ES el artículo (la descripción lo cita): ése manda y
            //    los otros quedan como «no está».
            //  · nada lo confirma: se ofrecen los artículos, y el operador decide.
            var grupos = filas
                .Where(f => f.CodigoInterno != null && (f.Estado == "cambia" || f.Estado == "igual"))
                .GroupBy(f => f.CodigoInterno!, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();
            // Groups hold only cambia or igual rows with an internal code, compared
            // case-insensitively, so a rejected-price row never takes part.
            foreach (var grupo in grupos)
            {
                // Distinct on decimal values treats 10.0 and 10.00 as the same price.
                var precios = grupo.Select(f => f.Despues).Distinct().ToList();
                if (precios.Count == 1)
                {
                    // The first row stays and the others are dropped and counted. Example: three
                    // rows at 50 for one article leave one row and add 2 to repetidas.
                    var sobran = grupo.Skip(1).ToList();
                    foreach (var extra in sobran) { filas.Remove(extra); repetidas++; }
                    continue;
                }
                // Every row in the group points at the same article, so the first description
                // stands for all of them. Compacto is applied to both sides so that formatting
                // differences do not block a match.
                string texto = Compacto(grupo.First().Descripcion);
                var nombrados = grupo.Where(f => texto.Contains(Compacto(f.CodigoProveedor), StringComparison.Ordinal)).ToList();
                // Exactly one supplier code must appear in the description. With none or with two
                // or more, the choice goes to the operator below.
                if (nombrados.Count == 1)
                {
                    nombrados[0].UnidoPor += " (lo confirma la descripción)";
                    // ReferenceEquals is used because rows are compared as instances, not by
                    // value. The other rows are cleared so they look like ordinary no_esta rows
                    // and stop counting as matched.
                    foreach (var extra in grupo.Where(f => !ReferenceEquals(f, nombrados[0])))
                    {
                        extra.Estado = "no_esta";
                        extra.CodigoInterno = null;
                        extra.Antes = null;
                        extra.Rubro = extra.Subrubro = extra.Marca = extra.Modelo = null;
                        extra.UnidoPor = null;
                        extra.Descripcion = "No está en artículos (" + nombrados[0].CodigoInterno + " es el " + nombrados[0].CodigoProveedor + ")";
                    }
                    continue;
                }
                // Each row becomes ambiguo, offering the shared article as its only candidate.
                foreach (var f in grupo)
                {
                    // The candidate's description is captured here, before the explanatory text is
                    // appended to the row's own description.
                    f.Candidatos = new List<ListaPreciosCandidatoDTO>
                    {
                        new ListaPreciosCandidatoDTO { Codigo = f.CodigoInterno, Descripcion = f.Descripcion, Valor = f.Antes },
                    };
                    f.Estado = "ambiguo";
                    f.Descripcion = f.Descripcion + " · " + grupo.Count() + " códigos del archivo apuntan a este artículo con precios distintos: elegí cuál va";
                }
            }

            // Primero lo que cambia, después lo dudoso y lo que falta; lo que queda igual, al final.
            filas.Sort((a, b) => Orden(a.Estado).CompareTo(Orden(b.Estado)));

            // The destination label is computed once and reused in both the explanation and the
            // DTO.
            string etiqueta = Etiqueta(pedido.CampoDestino);
            // The key is upper-cased once so that the label lookup and CodigoPor agree.
            string clave = claveUsada.ToUpperInvariant();

            var sb = new StringBuilder();
            // The explanation is built in a fixed order: sheets, columns, key with rubro or
            // inference, key note, equivalences, repeats, an example, and the destination field.
            if (!string.IsNullOrWhiteSpace(detalleHojas)) sb.Append(detalleHojas.Trim()).Append(' ');
            sb.Append(det.Pares
                ? "El código y el precio vienen en columnas repetidas. "
                : "El código está en «" + Legible(det.TituloCodigo) + "» y el precio en «" + Legible(det.TituloPrecio) + "». ");
            sb.Append("Lo uní por ").Append(EtiquetaClave(clave));
            // An inference replaces the rubro phrase. Its trailing periods are trimmed so that
            // exactly one period ends the sentence.
            if (!string.IsNullOrWhiteSpace(inferencia)) sb.Append(' ').Append(inferencia!.Trim().TrimEnd('.')).Append('.');
            else if (!string.IsNullOrWhiteSpace(rubro.Texto)) sb.Append(" del rubro ").Append(rubro.Texto).Append('.');
            else sb.Append('.');
            if (!string.IsNullOrWhiteSpace(notaClave)) sb.Append(' ').Append(notaClave.Trim());
            if (uniones.Equivalencias.Count > 0)
                sb.Append(" Lo que no coincidía tal cual lo uní así: ")
                  .Append(string.Join("; ", uniones.Equivalencias)).Append('.');
            if (repetidas > 0)
                sb.Append(' ').Append(repetidas).Append(repetidas == 1
                    ? " fila repetía un artículo con el mismo precio (otra hoja): usé una."
                    : " filas repetían un artículo con el mismo precio (otra hoja): usé una de cada uno.");
            // The sort has already run, so the example is the first row with an internal code. A
            // cambia row is preferred when one exists.
            var ej = filas.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.CodigoInterno));
            if (ej != null) sb.Append(" Por ejemplo, ").Append(ej.CodigoProveedor).Append(" es el artículo ").Append(ej.CodigoInterno).Append('.');
            sb.Append(" El número va a ").Append(etiqueta).Append('.');
            sb.Append(" No toco los otros precios del artículo.");

            // Counts are taken after consolidation. Leidas is the number of rows left after
            // duplicates were skipped or merged, not the number of lines in the file.
            return new ListaPreciosPropuestaDTO
            {
                Archivo = archivo,
                Hoja = detalleHojas,
                Explicacion = sb.ToString(),
                CampoDestino = pedido.CampoDestino.ToUpperInvariant(),
                CampoEtiqueta = etiqueta,
                CodigoPor = clave,
                Rubro = rubro.Texto,
                RubroNumero = rubro.Numero,
                Leidas = filas.Count,
                Cambian = filas.Count(f => f.Estado == "cambia"),
                Iguales = filas.Count(f => f.Estado == "igual"),
                NoEstan = filas.Count(f => f.Estado == "no_esta"),
                Ambiguas = filas.Count(f => f.Estado == "ambiguo"),
                Filas = filas,
                Equivalencias = uniones.Equivalencias,
                Repetidas = repetidas,
            };
        }

        /// <summary>
        /// El nombre del proveedor para el borrador: el rubro si el archivo lo menciona; si no, lo más
        /// largo que diga el archivo; si no hay nada, el rubro o «precios».
        /// </summary>
        private static string NombreProveedor(string archivo, string rubro)
        {
            // Example: rubro "460 REPRODUCTOR MUSICAL" becomes "REPRODUCTOR MUSICAL", and a file
            // token "REPRODUCTOR" is contained in it, so the rubro name is returned.
            var tokens = TokensProveedor(archivo);
            string porRubro = NombreRubro(rubro);

            // Si el rubro está entre lo que dice el archivo, ése es el proveedor.
            if (porRubro.Length >= 3 && tokens.Any(t => t.Contains(porRubro, StringComparison.OrdinalIgnoreCase) || porRubro.Contains(t, StringComparison.OrdinalIgnoreCase)))
                return porRubro;
            // Si no, lo más específico que diga el archivo.
            if (tokens.Count > 0)
                return tokens.OrderByDescending(t => t.Length).First();
            // This is reached only when the file gave no tokens at all.
            return porRubro.Length > 0 ? porRubro : "precios";
        }

        /// <summary>«460 REPRODUCTOR MUSICAL» → «REPRODUCTOR MUSICAL»; un número pelado no da nombre.</summary>
        private static string NombreRubro(string? rubro)
        {
            // Null or blank input gives an empty name, which the callers treat as "no name".
            if (string.IsNullOrWhiteSpace(rubro)) return "";
            var tokens = rubro.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A leading all-digit token is taken as the rubro number and dropped only when
            // something follows it.
            if (tokens.Length > 1 && tokens[0].All(char.IsDigit)) return string.Join(' ', tokens.Skip(1));
            // Examples: "460" alone gives "", and "CABLES" is returned trimmed.
            return tokens[0].All(char.IsDigit) ? "" : rubro.Trim();
        }

        /// <summary>Orden de las filas: cambia, ambiguo, no está y, al final, el resto.</summary>
        private static int Orden(string? estado) => estado switch { "cambia" => 0, "ambiguo" => 1, "no_esta" => 2, _ => 3 };

        // ------------------------------------------------------------------
        //  Detección de rubro y clave de cruce
        // ------------------------------------------------------------------

        /// <summary>El rubro donde cruza la mejor clave, o la pregunta si no hay manera de decidirlo.</summary>
        private static CruceElegido ElegirCruce(
            List<Lectura> lecturas, Catalogo catalogo, ListaPreciosPedido pedido,
            string nombreArchivo, string textoInicial, List<string> hojasLibro)
        {
            // mejor is the highest hit count in any sheet's table. A zero means no key matched
            // anything in any rubro, so the method stops early with an error.
            int mejor = 0;
            foreach (var lectura in lecturas) foreach (int h in lectura.Tabla.Values) if (h > mejor) mejor = h;
            if (mejor == 0)
                return new CruceElegido { Error = "Leí las hojas y ningún código coincide con un artículo (probado por código abreviado, interno y de barras). No armé borrador." };

            RubroResuelto rubro = default;
            string clave = "";
            string? explicado = null;

            // El rubro que llega del operador gana; el computado es una sugerencia.
            bool resuelto;
            // A non-empty scope that is not exactly one rubro skips rubro resolution. The key is
            // then chosen across the whole scope.
            if (!pedido.Alcance.Vacio && pedido.Alcance.Rubros.Count != 1)
            {
                // Varios rubros: la clave se elige sin un rubro fijo.
                rubro = new RubroResuelto(null, null, null);
                // -32768 equals short.MinValue, the same value passed below when the rubro has no
                // number.
                clave = MejorClave(lecturas, -32768, out _);
                resuelto = true;
                explicado = "Busqué sólo entre " + TextoAlcance(pedido.Alcance) + ".";
            }
            else
                resuelto = false;

            // The operator's rubro is used only when it resolves to a number without an error.
            // Otherwise control falls through to the ranking, and the note at 278 says so.
            if (!resuelto && !string.IsNullOrWhiteSpace(pedido.Rubro))
            {
                rubro = ResolverRubro(catalogo, pedido.Rubro);
                if (rubro.Numero.HasValue && rubro.Error == null)
                {
                    clave = MejorClave(lecturas, rubro.Numero!.Value, out _);
                    resuelto = true;
                }
            }

            if (!resuelto)
            {
                // Sin rubro del operador: gana el rubro que el archivo nombra si además concentra
                // los códigos; si no, el que más códigos cruza con holgura; si no, se pregunta.
                var ranking = Ranking(lecturas);
                var tokens = Tokens(nombreArchivo + " " + textoInicial);
                var (bestRubro, bestHits) = ranking[0];
                int segundo = ranking.Count > 1 ? ranking[1].Item2 : 0;
                // Only rubros with hits whose name tokens appear in the file name or opening text
                // count here. Take(4) is enough to tell one from several.
                var nombradosEnArchivo = ranking
                    .Where(r => r.Item2 > 0 && Tokens(NombreRubro(catalogo, r.Item1)).Any(t => tokens.Contains(t)))
                    .Take(4).ToList();
                (short, int) elegido;
                bool porNombre = false;
                // Example: a named rubro with 20 hits against a leader with 35 passes, since 20 ≥
                // 15 and 40 ≥ 35. With 16 hits against 40 it fails, because 32 < 40.
                if (nombradosEnArchivo.Count == 1 && nombradosEnArchivo[0].Item2 >= 15 && nombradosEnArchivo[0].Item2 * 2 >= bestHits)
                {
                    elegido = (nombradosEnArchivo[0].Item1, nombradosEnArchivo[0].Item2);
                    porNombre = true;
                }
                else if (bestHits >= 25 && bestHits >= segundo * 2)
                    elegido = (bestRubro, bestHits);
                else
                    return new CruceElegido { Error = PreguntaRubros(catalogo, ranking) };

                string nombreElegido = NombreRubro(catalogo, elegido.Item1);
                rubro = new RubroResuelto(elegido.Item1, TextoRubro(elegido.Item1, nombreElegido), null);
                clave = MejorClave(lecturas, elegido.Item1, out _);

                explicado = porNombre
                    ? "No me pasaste rubro. El archivo lo nombra y " + rubro.Texto + " es el que concentra los códigos" +
                      (bestRubro != elegido.Item1
                          ? ". " + bestRubro + " " + NombreRubro(catalogo, bestRubro) + " explica " + bestHits
                          : "")
                    : "No me pasaste rubro. " + rubro.Texto + " concentra los códigos" +
                      (segundo > 0 ? "; el siguiente explica " + segundo : "");
                if (!string.IsNullOrWhiteSpace(pedido.Rubro))
                    explicado = "El rubro que llegó no coincidía con uno solo, así que lo resolví por los códigos. " + explicado;
            }

            string clavePedida = NormalizarClave(pedido.CodigoPor);
            // Hits for the operator's key are checked under the same rubro, so both keys are
            // compared on equal terms.
            int hitsPedida = string.IsNullOrWhiteSpace(clavePedida) ? 0 : MaxHits(lecturas, clavePedida, rubro.Numero ?? short.MinValue);
            int hitsClave = MaxHits(lecturas, clave, rubro.Numero ?? short.MinValue);
            string? notaClave = null;
            // Example: the requested key has 10 hits against 40 for the best key, and 30 < 40, so
            // the best key stays and a note explains why. With 14 hits, 42 ≥ 40, so the operator's
            // key is used.
            if (!string.IsNullOrWhiteSpace(clavePedida) && !string.Equals(clavePedida, clave, StringComparison.Ordinal))
            {
                // Misma regla que el rubro: si por la clave que dice el operador casi no cruza nada y
                // por otra sí, manda el archivo.
                if (hitsPedida * 3 < hitsClave)
                    notaClave = "Por " + EtiquetaClave(clavePedida) + " casi no hay coincidencias; usé el " + EtiquetaClave(clave) + ".";
                else if (hitsPedida * 3 >= hitsClave)
                    clave = clavePedida; // decidido por el operador, igual que con el rubro
            }

            // Hits are recomputed because the key may have just changed. A key with zero hits ends
            // with an error instead of an empty draft.
            int did = MaxHits(lecturas, clave, rubro.Numero ?? short.MinValue);
            if (did == 0)
                return new CruceElegido { Error = (rubro.Numero.HasValue ? "En el rubro " + rubro.Texto : "En lo que elegiste") + " no coincide ningún código del archivo. No armé borrador." };

            // A sheet must reach at least 15 hits or a third of the best. Example: with 90 hits at
            // best, the threshold is 30.
            int umbral = System.Math.Max(15, did / 3);
            // A sheet whose own detected rubro differs from the chosen one is left out even when
            // its hits clear the threshold. A sheet with no detected rubro passes.
            var usadas = lecturas.Where(l => Hits(l, clave, rubro.Numero ?? short.MinValue) >= umbral && (Detectado(l, clave) is not { } propio || propio == rubro.Numero))
                              .ToList();
            if (usadas.Count == 0)
            {
                // Si ninguna hoja pasa el umbral, la hoja que más aporta se toma igual.
                usadas.Add(lecturas.OrderByDescending(l => Hits(l, clave, rubro.Numero ?? short.MinValue)).First());
            }

            // Rows are merged from the strongest sheet first. When a code repeats, the strongest
            // sheet's row is kept, compared case-insensitively.
            var filas = new List<FilaOrigen>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hoja in usadas.OrderByDescending(l => Hits(l, clave, rubro.Numero ?? short.MinValue)))
                foreach (var f in hoja.Det.Filas)
                    if (vistos.Add(f.Codigo)) filas.Add(f);

            // La hoja con más filas da los títulos de las columnas.
            var principal = usadas.OrderByDescending(l => l.Det.Filas.Count).First();
            // Sheet names are trimmed and compared case-insensitively, so the same sheet read
            // twice is listed once.
            var nombresUsados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var secciones = new List<string>();
            foreach (var hoja in usadas.OrderByDescending(l => l.Det.Filas.Count))
            {
                string n = hoja.Hoja.Trim();
                if (nombresUsados.Add(n)) secciones.Add(n + " (" + hoja.Det.Filas.Count + ")");
            }
            // Las hojas del libro que no se usaron.
            var otrasHojas = hojasLibro.Select(h => h.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var ignoradas = otrasHojas.Where(h => !nombresUsados.Contains(h)).ToList();

            // The total is the number of distinct sheet names in the workbook, not only the sheets
            // that were used.
            string detalleHojas = "Leí " + otrasHojas.Count + " hojas. Precios de " + string.Join(" y ", secciones) + ".";
            // Unused sheets that look like price sheets are reported as repeating codes. The rest
            // are reported as having no matching price.
            // A sheet that gave no reading had no code-and-price rows.
            bool NoEsPrecios(string hoja) => !lecturas.Any(l => string.Equals(l.Hoja.Trim(), hoja, StringComparison.OrdinalIgnoreCase));
            // Unused sheets that did give a reading are reported as repeating codes already
            // covered by the used sheets.
            var repetidas = ignoradas.Where(h => !NoEsPrecios(h)).ToList();
            if (repetidas.Count > 0)
                detalleHojas += " " + string.Join(", ", repetidas) + (repetidas.Count == 1 ? " repite" : " repiten") + " códigos que ya están en la otra.";
            // The remaining unused sheets are listed as having no matching price.
            var descriptas = ignoradas.Except(repetidas).ToList();
            if (descriptas.Count > 0)
                detalleHojas += " Sin un precio que coincida: " + string.Join(", ", descriptas) + ".";

            return new CruceElegido
            {
                Rubro = rubro,
                Clave = clave,
                Filas = filas,
                Pares = principal.Det.Pares,
                TituloCodigo = principal.Det.TituloCodigo,
                TituloPrecio = principal.Det.TituloPrecio,
                DetalleHojas = detalleHojas,
                Inferencia = explicado,
                NotaClave = notaClave,
            };
        }

    }
}
