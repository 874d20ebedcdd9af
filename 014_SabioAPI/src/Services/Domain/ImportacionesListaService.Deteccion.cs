using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Comunes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Npgsql;
using NPOI.HSSF.UserModel;
using System.Globalization;
using NPOI.SS.Formula.Eval;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using UglyToad.PdfPig;
using ListPage = UglyToad.PdfPig.Content.Page;
using ListWord = UglyToad.PdfPig.Content.Word;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Lee un Excel de lista de precios que escribió un humano: adivina cuál
    /// columna es el código, cuál el precio y en qué rubro están.
    /// La lectura sale de los datos, no sólo del título: cada celda se mira
    /// como dato y después se cruza con el rubro.
    /// </summary>
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        /// <summary>
        /// Builds the reply that asks the person for the rubro. It starts with a fixed instruction
        /// line, then adds one line per ranked rubro with the count of codes it recognised. The
        /// TrimEnd drops the newline left by the last AppendLine.
        /// </summary>
        private static string PreguntaRubros(Catalogo catalogo, List<(short Rubro, int Hits)> ranking)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("No armes el borrador. Preguntale qué rubro es: sirve el nombre o el número. El Excel sigue en la conversación, no pidas que lo vuelva a subir.");
            // Ranking returns rubros already sorted by hits, so these are at most the five rubros
            // that recognised the most codes. Each is shown by its trimmed name, or by its number
            // when the name is blank.
            foreach ((short Rubro, int Hits) r in ranking.Take(5))
            {
                sb.Append("- ").Append(TextoRubro(r.Rubro, NombreRubro(catalogo, r.Rubro))).Append(": ").Append(r.Hits).AppendLine(" códigos");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Rubros ordenados por la mayor cantidad de códigos del excel que
        /// reconocen, con cualquier clave y en cualquier lectura.
        /// </summary>
        private static List<(short Rubro, int Hits)> Ranking(List<Lectura> lecturas)
        {
            // Keeps, for each rubro, the highest count seen in any reading under any key, not the
            // sum. For example, if reading A gives rubro 12 thirty hits under CODIGO and reading B
            // gives it forty-five under CODBAR, rubro 12 ranks with forty-five.
            Dictionary<short, int> mejor = new Dictionary<short, int>();
            foreach (Lectura lectura in lecturas)
            {
                // Entries keyed with short.MinValue hold the "matches somewhere in scope" totals
                // that Medir adds. They are not a rubro, so they stay out of the ranking.
                foreach (KeyValuePair<(string Clave, short Rubro), int> kv in lectura.Tabla.Where(c => c.Key.Rubro != short.MinValue))
                {
                    int actual = mejor.GetValueOrDefault(kv.Key.Rubro);
                    if (kv.Value > actual)
                    {
                        mejor[kv.Key.Rubro] = kv.Value;
                    }
                }
            }
            // OrderByDescending is stable, so rubros with equal hits keep the order in which the
            // dictionary enumerates them.
            return mejor.OrderByDescending(kv => kv.Value).Select(kv => (kv.Key, kv.Value)).ToList();
        }

        /// <summary>La clave con más códigos del excel reconocidos en un rubro dado.</summary>
        private static string MejorClave(List<Lectura> lecturas, short rubro, out int hits)
        {
            // Starts from CODABR with zero hits. If no key recognises any code, the result is
            // CODABR and hits stays 0. A later key only replaces the current one with strictly
            // more hits, so on a tie the key listed earlier in ClavesCodigo wins.
            string mejor = "CODABR";
            hits = 0;
            foreach (string clave in ClavesCodigo)
            {
                int total = MaxHits(lecturas, clave, rubro);
                if (total > hits)
                {
                    hits = total;
                    mejor = clave;
                }
            }
            return mejor;
        }

        private static int MaxHits(List<Lectura> lecturas, string clave, short rubro)
        {
            // Max throws on an empty sequence, so having no readings counts as zero hits.
            return lecturas.Count == 0 ? 0 : lecturas.Max(l => Hits(l, clave, rubro));
        }

        // The rubro where the sheet's codes cross best under this key; null when they cross nowhere.
        private static short? Detectado(Lectura lectura, string clave)
        {
            // When nothing qualifies, FirstOrDefault returns the default pair, whose Value is 0.
            // The check on the next line turns that into null.
            var mejor = lectura.Tabla.Where(c => c.Key.Clave == clave && c.Key.Rubro != short.MinValue && c.Value > 0)
                .OrderByDescending(c => c.Value).FirstOrDefault();
            return mejor.Value > 0 ? mejor.Key.Rubro : null;
        }

        private static int Hits(Lectura lectura, string clave, short rubro)
        {
            // A key and rubro pair that Medir never stored reads as zero hits.
            return lectura.Tabla.GetValueOrDefault((clave, rubro));
        }

        /// <summary>
        /// Códigos del excel reconocidos por clave y por rubro, dentro del
        /// alcance. Sin escribir nada, porque acá no se sabe todavía en qué
        /// rubro se pregunta.
        /// </summary>
        private static Dictionary<(string Clave, short Rubro), int> Medir(Deteccion det, Catalogo catalogo)
        {
            // Each distinct non-blank code is kept once, trimmed and upper-cased, in first-seen
            // order. A code repeated across many rows therefore adds at most one hit per rubro.
            List<string> atendidos = new List<string>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FilaOrigen fila in det.Filas)
            {
                string codigo = fila.Codigo.Trim().ToUpperInvariant();
                if (codigo.Length > 0 && vistos.Add(codigo))
                {
                    atendidos.Add(codigo);
                }
            }

            Dictionary<(string Clave, short Rubro), int> tabla = new Dictionary<(string, short), int>();
            foreach (string clave in ClavesCodigo)
            {
                // Every code is looked up once in the index for each key. A code absent from an
                // index adds nothing under that key.
                Dictionary<string, List<ArticuloLite>> indice = catalogo.Indice(clave);
                Dictionary<short, int> total = new Dictionary<short, int>();
                foreach (string codigo in atendidos)
                {
                    if (!indice.TryGetValue(codigo, out List<ArticuloLite> arts))
                    {
                        continue;
                    }
                    // Only articles that have a rubro and fall inside the scope take part. They
                    // are grouped by rubro so each rubro is judged on its own.
                    foreach (IGrouping<short, ArticuloLite> grupo in arts
                        .Where(a => a.Rubro.HasValue && catalogo.EnAlcance(a))
                        .GroupBy(a => a.Rubro!.Value))
                    {
                        // A rubro scores only when exactly one of its articles carries the code,
                        // because two or more make the code ambiguous there. For example, if code
                        // A1 maps to two articles in rubro 5 and one in rubro 7, rubro 7 gains a
                        // hit and rubro 5 gains none.
                        if (grupo.Count() == 1)
                        {
                            total[grupo.Key] = total.GetValueOrDefault(grupo.Key) + 1;
                        }
                    }
                    // Lo que importa para avanzar sin rubro: qué códigos van a
                    // alguna parte.
                    if (arts.Any(catalogo.EnAlcance))
                    {
                        // This slot counts codes that reach at least one article in scope. It
                        // ignores ambiguity and also counts articles with no rubro.
                        total[short.MinValue] = total.GetValueOrDefault(short.MinValue) + 1;
                    }
                }
                // Only rubros that scored get an entry, so Hits and GetValueOrDefault read any
                // missing pair as zero.
                foreach (KeyValuePair<short, int> kv in total)
                {
                    tabla[(clave, kv.Key)] = kv.Value;
                }
            }
            return tabla;
        }

        /// <summary>
        /// Arma el mismo índice de códigos que usa la comparación, pero acotado
        /// al rubro del pedido y al alcance. Sin rubro ni alcance devuelve el
        /// índice completo, sin copiarlo.
        /// </summary>
        private static Dictionary<string, List<ArticuloLite>> Indice(Catalogo catalogo, string clave, short? rubro)
        {
            Dictionary<string, List<ArticuloLite>> completo = catalogo.Indice(clave);
            if (rubro is null && catalogo.SinAlcance)
            {
                return completo;
            }

            // Builds a new case-insensitive index that keeps, for each code, only the articles
            // Entra admits for the rubro. Codes left with no article are dropped, so a failed
            // lookup means there is no admissible article.
            Dictionary<string, List<ArticuloLite>> indice = new Dictionary<string, List<ArticuloLite>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<ArticuloLite>> kv in completo)
            {
                List<ArticuloLite> en = kv.Value.Where(a => catalogo.Entra(a, rubro)).ToList();
                if (en.Count > 0)
                {
                    indice[kv.Key] = en;
                }
            }
            return indice;
        }

        private static void Indexar(Dictionary<string, List<ArticuloLite>> indice, string crudo, ArticuloLite art)
        {
            // Blank raw codes are never indexed. Others are trimmed and upper-cased, the same way
            // Medir treats the sheet's codes, so both sides compare equal.
            if (string.IsNullOrWhiteSpace(crudo))
            {
                return;
            }
            string codigo = crudo.Trim().ToUpperInvariant();
            if (!indice.TryGetValue(codigo, out List<ArticuloLite>? lista))
            {
                lista = new List<ArticuloLite>();
                indice[codigo] = lista;
            }
            // Articles that share a code pile up in one list. Medir later counts that as ambiguity
            // when they fall in the same rubro.
            lista.Add(art);
        }

        /// <summary>
        /// El rubro que pidió el humano, por número o por nombre. Si no hay
        /// uno solo, vuelve el mensaje con la pregunta.
        /// </summary>
        private static RubroResuelto ResolverRubro(Catalogo catalogo, string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                // Blank text gives a result with no rubro and no question, so the caller carries
                // on without a rubro.
                return new RubroResuelto(null, null, null);
            }
            string limpio = texto.Trim();
            // The text is split on spaces, hyphens and underscores so that input such as
            // "12-Frenos" exposes the leading number.
            string[] partes = limpio.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length > 0 && short.TryParse(partes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out short numero))
            {
                var porNumero = catalogo.Rubros.Where(r => r.Rubro == numero).ToList();
                // The number is accepted only when exactly one rubro has it. The text must also be
                // just the number, or the rubro's name must cover the whole text. For example,
                // "12" picks rubro 12, and "12 frenos" picks it only when its name is contained
                // in, or contains, that text.
                if (porNumero.Count == 1 && (partes.Length == 1 || NombreCubre(porNumero[0].Nombre, limpio)))
                {
                    return new RubroResuelto(numero, TextoRubro(numero, porNumero[0].Nombre), null);
                }
            }

            // Otherwise the whole text is matched against rubro names in both directions, keeping
            // at most eight candidates.
            var candidatos = catalogo.Rubros.Where(r => NombreCubre(r.Nombre, limpio)).Take(8).ToList();
            if (candidatos.Count == 0)
            {
                // When no name matches the whole text, the fallback tries separate words. Each
                // word of four or more letters, not all digits and not noise, is checked as a
                // substring of the normalised names.
                List<string> tokens = Tokens(limpio);
                candidatos = catalogo.Rubros
                    .Where(r => tokens.Any(t => Normalizar(r.Nombre).Contains(t, StringComparison.Ordinal)))
                    .Take(8)
                    .ToList();
            }
            if (candidatos.Count == 0)
            {
                return new RubroResuelto(null, null, "No encontré un rubro que coincida con \"" + limpio + "\". Preguntale el nombre o el número.");
            }
            // With several candidates the reply lists them, and because of the cap of eight it
            // never lists more than eight.
            if (candidatos.Count > 1)
            {
                string lista = string.Join(", ", candidatos.Select(c => TextoRubro(c.Rubro, c.Nombre)));
                return new RubroResuelto(null, null, "Hay más de un rubro: " + lista + ". Preguntale cuál, por nombre o por número.");
            }
            var unico = candidatos[0];
            return new RubroResuelto(unico.Rubro, TextoRubro(unico.Rubro, unico.Nombre), null);
        }

        /// <summary>
        /// Describes the scope as counts, skipping any that are zero. For example, two rubros, one
        /// subrubro and three marcas give "2 rubros, 1 subrubro y 3 marcas", and an empty scope
        /// gives an empty string.
        /// </summary>
        private static string TextoAlcance(ListaPreciosAlcanceDTO alcance)
        {
            List<string> partes = new List<string>();
            void Sumar(int n, string uno, string varios)
            {
                if (n > 0)
                {
                    partes.Add(n + " " + (n == 1 ? uno : varios));
                }
            }
            Sumar(alcance.Rubros.Count, "rubro", "rubros");
            Sumar(alcance.Subrubros.Count, "subrubro", "subrubros");
            Sumar(alcance.Marcas.Count, "marca", "marcas");
            Sumar(alcance.Modelos.Count, "modelo", "modelos");
            if (partes.Count > 1)
            {
                // With two or more parts, "y" joins the last part and commas join the rest, so one
                // rubro and one marca read "1 rubro y 1 marca".
                return string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[partes.Count - 1];
            }
            return string.Concat(partes);
        }

        private static string TextoRubro(short numero, string nombre)
        {
            // A null or blank name falls back to the number, written in invariant culture.
            string n = (nombre ?? "").Trim();
            return n.Length > 0 ? n : numero.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>El título como se lee: sin guiones bajos ni saltos de línea, con mayúscula inicial.</summary>
        private static string Legible(string titulo)
        {
            // Underscores and line breaks become spaces, and the split without empty entries
            // collapses runs of spaces. For example, "PRECIO__LISTA\n" becomes "PRECIO LISTA".
            string limpio = string.Join(' ', titulo.Replace('_', ' ').Replace('\n', ' ').Replace('\r', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (limpio.Length == 0)
            {
                return limpio;
            }
            // Casing uses the EsAr culture, so "PRECIO LISTA" reads "Precio lista".
            return char.ToUpper(limpio[0], EsAr) + limpio.Substring(1).ToLower(EsAr);
        }

        private static bool NombreCubre(string nombre, string consulta)
        {
            string n = (nombre ?? "").Trim();
            // A blank name never covers anything. Otherwise either string may contain the other,
            // ignoring case, so a short name such as "AUTO" also covers a query like "auto y
            // moto".
            return n.Length > 0
                && (consulta.Contains(n, StringComparison.OrdinalIgnoreCase)
                    || n.Contains(consulta, StringComparison.OrdinalIgnoreCase));
        }

        private static bool NombreContiene(Catalogo catalogo, short rubro, IReadOnlyList<string> tokens)
        {
            // The name goes through the same Normalizar as the tokens, so the ordinal substring
            // check compares like with like.
            string nombre = Normalizar(NombreRubro(catalogo, rubro));
            return tokens.Any(t => nombre.Contains(t, StringComparison.Ordinal));
        }

        private static string NombreRubro(Catalogo catalogo, short rubro)
        {
            // An unknown rubro yields the default entry, whose null name becomes an empty string.
            var hit = catalogo.Rubros.FirstOrDefault(r => r.Rubro == rubro);
            return hit.Nombre?.Trim() ?? "";
        }

        private static List<string> Tokens(string texto)
        {
            string n = Normalizar(texto).Replace('_', ' ');
            var tokens = new List<string>();
            foreach (string parte in n.Split(new[] { ' ', '-', '.', '/', '|', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Words shorter than four characters, pure numbers and noise words are dropped so
                // they don't match almost every rubro name. Repeated words are kept once, in
                // first-seen order.
                if (parte.Length < 4 || parte.All(char.IsDigit) || TokensRuido.Contains(parte))
                {
                    continue;
                }
                if (!tokens.Contains(parte))
                {
                    tokens.Add(parte);
                }
            }
            return tokens;
        }

        private static string NormalizarClave(string clave)
        {
            string c = (clave ?? "").Trim().ToUpperInvariant();
            // Only the three supported keys pass. Anything else, including null, becomes an empty
            // string.
            return c is "CODIGO" or "CODBAR" or "CODABR" ? c : "";
        }

        private static string EtiquetaClave(string clave)
        {
            // Anything other than CODIGO or CODBAR, including an empty key, is labelled as the
            // abbreviated code.
            return clave.ToUpperInvariant() switch
            {
                "CODIGO" => "código interno",
                "CODBAR" => "código de barras",
                _ => "código abreviado",
            };
        }

        private static string TextoInicial(List<HojaExcel> libro)
        {
            // Collects each sheet's name and the non-empty texts of its first three rows, each
            // preceded by a space, so the result starts with a space.
            StringBuilder sb = new StringBuilder();
            foreach (HojaExcel hoja in libro)
            {
                sb.Append(' ').Append(hoja.Nombre);
                foreach (Celda[] fila in hoja.Filas.Take(3))
                {
                    foreach (Celda celda in fila)
                    {
                        if (celda.Texto.Length > 0)
                        {
                            sb.Append(' ').Append(celda.Texto);
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Candidatas en orden: primero lo que dan los títulos y recién después
        /// los datos por columna. Con pista del humano, si la lectura por
        /// títulos la respeta, esa lectura queda sola.
        /// </summary>
        private static List<Lectura> Candidatas(List<HojaExcel> libro, ListaPreciosPedido pedido)
        {
            List<Lectura> lista = new List<Lectura>();
            // Only the mode or a column counts as a hint. A sheet name alone still causes the
            // hinted detection on the next lines, but never lets it stand alone.
            bool pista = pedido.Modo != null || pedido.ColumnaCodigo != null || pedido.ColumnaPrecio != null;
            // This copy keeps only CampoDestino, so the second detection reads the sheet as if no
            // hint had been given.
            ListaPreciosPedido sinPista = new ListaPreciosPedido { CampoDestino = pedido.CampoDestino };

            foreach (HojaExcel hoja in libro)
            {
                Deteccion? hecha = pista || pedido.Hoja != null ? Detectar(hoja, pedido) : null;
                // Si la lectura respeta la pista, manda ella. Si no, la hoja
                // entra por su forma de siempre.
                if (pista && hecha != null && hecha.Filas.Count >= 8 && RespetaPista(hecha, pedido))
                {
                    // When the hinted reading honours the hint and has at least eight rows, it is
                    // the only reading from this sheet, and the column guesses are skipped.
                    Agregar(lista, hoja, hecha);
                    continue;
                }

                // Otherwise the hinted reading (if any), the plain reading and the column guesses
                // all compete. Agregar drops null readings, readings under eight rows, and
                // readings it has already seen.
                Agregar(lista, hoja, hecha);
                Agregar(lista, hoja, Detectar(hoja, sinPista));
                foreach (Lectura lectura in CandidatasPorColumna(hoja))
                {
                    // Column readings go in directly, without Agregar's checks.
                    // CandidatasPorColumna already leaves out pairs with fewer than eight rows.
                    lista.Add(lectura);
                }
            }
            return lista;
        }

        private static bool RespetaPista(Deteccion det, ListaPreciosPedido pedido)
        {
            // In pairs mode, only a pair reading honours the hint. Outside that mode, a pair
            // reading never does.
            if (string.Equals(pedido.Modo, "pares", StringComparison.OrdinalIgnoreCase))
            {
                return det.Pares;
            }
            if (det.Pares)
            {
                return false;
            }
            string cod = Normalizar(pedido.ColumnaCodigo);
            string pre = Normalizar(pedido.ColumnaPrecio);
            // A price hint decides on its own. The code hint is checked only when no price hint
            // was given. With neither hint, only the explicit columns mode counts as honoured.
            if (pre.Length > 0)
            {
                // The normalised hint must appear in the reading's title, compared ordinally.
                return det.TituloPrecio.Contains(pre, StringComparison.Ordinal);
            }
            if (cod.Length > 0)
            {
                return det.TituloCodigo.Contains(cod, StringComparison.Ordinal);
            }
            return string.Equals(pedido.Modo, "columnas", StringComparison.OrdinalIgnoreCase);
        }

        private static int PuntajePista(Deteccion det, ListaPreciosPedido pedido)
        {
            // Scores from 0 to 2, one point for each column hint found in the matching title. Pair
            // readings and a missing request always score 0.
            if (pedido == null || det.Pares)
            {
                return 0;
            }
            string cod = Normalizar(pedido.ColumnaCodigo);
            string pre = Normalizar(pedido.ColumnaPrecio);
            int n = 0;
            if (pre.Length > 0 && det.TituloPrecio.Contains(pre, StringComparison.Ordinal))
            {
                n++;
            }
            if (cod.Length > 0 && det.TituloCodigo.Contains(cod, StringComparison.Ordinal))
            {
                n++;
            }
            return n;
        }

        private static bool EsMejor(Deteccion nueva, Deteccion? mejor, ListaPreciosPedido pedido)
        {
            if (mejor == null)
            {
                return true;
            }
            int p1 = PuntajePista(nueva, pedido), p2 = PuntajePista(mejor, pedido);
            // A higher hint score wins only when the reading that holds it has at least eight
            // rows. Otherwise more rows wins and a tie keeps the current best. For example, a new
            // reading scoring 1 with five rows against a best scoring 0 with twenty rows falls
            // through to the row count and loses.
            if (p1 > p2 && nueva.Filas.Count >= 8)
            {
                return true;
            }
            if (p2 > p1 && mejor.Filas.Count >= 8)
            {
                return false;
            }
            return nueva.Filas.Count > mejor.Filas.Count;
        }

        private static void Agregar(List<Lectura> lista, HojaExcel hoja, Deteccion det)
        {
            // Readings under eight rows are discarded. That also guarantees Filas[0] exists for
            // the duplicate check that follows.
            if (det == null || det.Filas.Count < 8)
            {
                return;
            }
            foreach (Lectura ya in lista)
            {
                if (ya.Hoja == hoja.Nombre && ya.Det.Filas.Count == det.Filas.Count
                    && ya.Det.Filas[0].Codigo == det.Filas[0].Codigo)
                {
                    return; // columnas que coinciden en el arranque son la misma
                }
            }
            lista.Add(new Lectura(hoja.Nombre, det));
        }

        private static List<Lectura> CandidatasPorColumna(HojaExcel hoja)
        {
            List<Lectura> lista = new List<Lectura>();
            if (hoja.Filas.Count == 0)
            {
                return lista;
            }
            // Rows can have different lengths, so every column index up to the widest row is
            // examined.
            int ancho = hoja.Filas.Max(f => f.Length);
            List<int> conPrecio = new List<int>();
            List<int> conCodigo = new List<int>();
            for (int c = 0; c < ancho; c++)
            {
                // A column is classed as a price column first. Only columns that fail that test
                // are checked as codes, so no column lands in both lists.
                if (EsColumnaPrecio(hoja, c))
                {
                    conPrecio.Add(c);
                }
                else if (EsColumnaCodigo(hoja, c))
                {
                    conCodigo.Add(c);
                }
            }
            // El precio de una lista va pegado al código: primero las
            // columnas más cercanas.
            List<(int Cod, int Pre)> pares = new List<(int, int)>();
            foreach (int cod in conCodigo)
            {
                foreach (int pre in conPrecio)
                {
                    if (cod != pre)
                    {
                        pares.Add((cod, pre));
                    }
                }
            }
            // Pairs are sorted by the distance between the two columns. List.Sort is not stable,
            // so pairs at equal distance have no fixed order.
            pares.Sort((p1, p2) => Math.Abs(p1.Cod - p1.Pre).CompareTo(Math.Abs(p2.Cod - p2.Pre)));
            // Only the twelve closest pairs are read, which bounds the work on wide sheets.
            foreach ((int cod, int pre) in pares.Take(12))
            {
                List<FilaOrigen> filas = LeerColumnas(hoja, cod, pre);
                if (filas.Count < 8)
                {
                    continue;
                }
                // When no title-like text appears in the first eight rows of a column, the generic
                // labels "código" and "precio" are used.
                string titCod = TituloColumna(hoja, cod) ?? "código";
                string titPre = TituloColumna(hoja, pre) ?? "precio";
                lista.Add(new Lectura(hoja.Nombre, new Deteccion(false, titCod, titPre, filas)));
            }
            return lista;
        }

        /// <summary>
        /// Columna de precios: casi todo números positivos sin letras, con la
        /// mediana en 1500 o más.
        /// </summary>
        private static bool EsColumnaPrecio(HojaExcel hoja, int col)
        {
            List<decimal> valores = new List<decimal>();
            int letras = 0, ocupadas = 0;
            foreach (Celda[] fila in hoja.Filas)
            {
                if (col >= fila.Length)
                {
                    continue;
                }
                Celda celda = fila[col];
                if (celda.Texto.Length == 0 && celda.Numero == null)
                {
                    continue;
                }
                ocupadas++;
                if (celda.Numero != null && celda.Numero.GetValueOrDefault() > 0 && !TieneLetra(celda.Texto))
                {
                    valores.Add(celda.Numero.GetValueOrDefault());
                }
                else if (TieneLetra(celda.Texto))
                {
                    letras++;
                }
            }
            // The column needs at least eight occupied cells, and at least 70% of them must be
            // positive numbers without letters. Under 10% may carry letters. For example, with
            // twenty occupied cells, fourteen must qualify as numbers and two letter cells already
            // reject the column. The 70% rule leaves at least six values, so the median read below
            // exists.
            if (ocupadas < 8 || valores.Count * 10 < ocupadas * 7 || letras * 10 >= ocupadas)
            {
                return false;
            }
            valores.Sort();
            // With an even count this takes the upper of the two middle values. A column whose
            // median price is under 1500 is not treated as prices.
            return valores[valores.Count / 2] >= 1500;
        }

        /// <summary>Códigos sueltos: al menos la mitad de los textos son cortos y no son títulos.</summary>
        private static bool EsColumnaCodigo(HojaExcel hoja, int col)
        {
            int ocupadas = 0;
            int letras = 0;
            foreach (Celda[] fila in hoja.Filas)
            {
                if (col >= fila.Length)
                {
                    continue;
                }
                string texto = fila[col].Texto;
                if (texto.Length == 0)
                {
                    continue;
                }
                ocupadas++;
                // Counts texts of up to thirty characters that are not titles. The name letras
                // notwithstanding, no letter is required.
                if (texto.Length <= 30 && !EsTitulo(texto))
                {
                    letras++;
                }
            }
            // The column needs at least eight non-empty texts, and at least half of them must
            // qualify as codes.
            return ocupadas >= 8 && letras * 2 >= ocupadas;
        }

        private static List<FilaOrigen> LeerColumnas(HojaExcel hoja, int colCod, int colPre)
        {
            List<FilaOrigen> filas = new List<FilaOrigen>();
            foreach (Celda[] fila in hoja.Filas)
            {
                // Rows too short to reach either column are skipped.
                if (colCod >= fila.Length || colPre >= fila.Length)
                {
                    continue;
                }
                string codigo = CodigoDe(fila[colCod]);
                // Rows with an empty code, a code longer than LargoSubrubro, or a title-like code
                // are skipped, so header rows drop out on their own.
                if (codigo.Length == 0 || codigo.Length > LargoSubrubro || EsTitulo(codigo))
                {
                    continue;
                }
                // Sin precio la fila no entra.
                if (fila[colPre].Numero is { } n)
                {
                    filas.Add(new FilaOrigen(codigo, n, null, null, null));
                }
            }
            return filas;
        }

        private static string? TituloColumna(HojaExcel hoja, int col)
        {
            // The title is the first title-like text in the column's first eight rows.
            foreach (Celda[] fila in hoja.Filas.Take(8))
            {
                if (col >= fila.Length)
                {
                    continue;
                }
                string texto = fila[col].Texto;
                if (EsTitulo(texto))
                {
                    return texto;
                }
            }
            return null;
        }

        private static bool EsTitulo(string texto)
        {
            if (texto.Length == 0)
            {
                return false;
            }
            // These substring checks are ordinal and case-sensitive, so they match only upper-case
            // text. For example, "PRECIO VENTA" counts as a title but "Precio venta" does not,
            // unless EsPrecio accepts it.
            return EsCodigo(texto) || EsPrecio(texto) || texto.Contains("NOMBRE", StringComparison.Ordinal)
                || texto.Contains("PRODUCTO", StringComparison.Ordinal) || texto.Contains("INTERNA", StringComparison.Ordinal)
                || texto.Contains("VENTA", StringComparison.Ordinal);
        }

        private static bool TieneLetra(string texto)
        {
            return texto.Any(char.IsLetter);
        }

        private static string Compacto(string texto)
        {
            // Upper-cases the text and removes every whitespace character. Null becomes an empty
            // string.
            return new string((texto ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        private static bool EsReferenciaDeOrigen(string normalizado)
        {
            // The ordinal checks expect text that is already normalised to upper case.
            return normalizado.Contains("O.E", StringComparison.Ordinal)
                || normalizado.Contains("OEM", StringComparison.Ordinal)
                || normalizado.Contains("ORIGINAL", StringComparison.Ordinal);
        }

        private static Deteccion? Detectar(HojaExcel hoja, ListaPreciosPedido? pedido = null)
        {
            if (hoja.Filas.Count == 0)
            {
                return null;
            }
            // The mode hint is case-insensitive. Any other value, or no request at all, leaves
            // both flags false.
            bool pares = string.Equals(pedido?.Modo, "pares", StringComparison.OrdinalIgnoreCase);
            bool columnas = string.Equals(pedido?.Modo, "columnas", StringComparison.OrdinalIgnoreCase);
            // Only the first 25 rows are scanned for a header or a pairs layout.
            int limite = Math.Min(hoja.Filas.Count, 25);
            Deteccion? mejor = null;
            for (int i = 0; i < limite; i++)
            {
                Celda[] fila = hoja.Filas[i];
                if (!columnas)
                {
                    int pcodigos = ContarPares(fila);
                    // Outside pairs mode, a pairs layout is tried only while nothing has been
                    // found yet. Once a table or pair reading exists, later pair rows are ignored.
                    if (pcodigos >= 2 && (pares || mejor == null))
                    {
                        List<FilaOrigen> cand = LeerPares(hoja, i);
                        // A pair reading replaces the current best only when it has more rows.
                        if (mejor == null || cand.Count > mejor.Filas.Count)
                        {
                            mejor = new Deteccion(true, "ART", "PRECIO", cand);
                        }
                        // Pairs mode returns at the first row with at least two pair codes. When
                        // no row qualifies, it returns null.
                        if (pares)
                        {
                            return mejor;
                        }
                    }
                }
                // Pairs mode never tries a table layout. Rows that TryTabla does not accept as a
                // header are skipped.
                if (pares || !TryTabla(fila, pedido, out int colCod, out int colPre, out string tituloCodigo, out string tituloPrecio))
                {
                    continue;
                }
                ColumnasAparte extra = ColumnasExtra(fila, colCod, colPre);
                // The data is read from this header row onward. EsMejor compares the result with
                // the best so far, so a later header with more rows, or a better hint score, takes
                // over.
                Deteccion det = new Deteccion(false, tituloCodigo, tituloPrecio, LeerTabla(hoja, i, colCod, colPre, extra));
                if (EsMejor(det, mejor, pedido))
                {
                    mejor = det;
                }
            }
            return mejor;
        }
    }
}
