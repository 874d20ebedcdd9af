using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QuataTia.DTOs.Agenda
{
    // Una línea del bloc ya limpia de marcadores. Numero lleva su número
    // en Marca, Tarea si se hizo en Hecha.
    public sealed record AgendaNotaLinea(
        AgendaNotaBloque Tipo,
        string Texto,
        int Linea,
        bool Hecha = false,
        string Marca = null);

    // Un tramo de una línea del bloc: texto corrido, en negrita, cursiva o
    // código, o un enlace si traía uno en markdown [título](https://...) o
    // pelado en su texto.
    public sealed record AgendaNotaParte(
        AgendaNotaEstilo Estilo,
        string Texto,
        string Url = null);

    // El bloc de Notas se escribe en markdown sencillo: títulos con #, una
    // línea por punto con -, • o *, una línea por paso numerado, tareas y
    // párrafos de corrido.
    public static partial class AgendaNotas
    {
        /// <summary>
        /// One or two digits, then "." or ")" and whitespace; "3) paso" keeps "3" and Marca always
        /// turns it into "3.".
        /// </summary>
        [GeneratedRegex(@"^(\d{1,2})[.)]\s+(.*)$")]
        private static partial Regex NumeroRegex();

        /// <summary>
        /// Alternatives are tried left to right at each spot, so "**x**" is bold before single-star
        /// italics; italics need no word character or extra mark on either side, which keeps "2*3"
        /// and "rec_banda" as text.
        /// </summary>
        [GeneratedRegex(@"\*\*(?<b>[^*]+?)\*\*|__(?<b>[^_]+?)__|(?<![\w*])\*(?<i>[^*\s](?:[^*]*?[^*\s])?)\*(?![\w*])|(?<![\w_])_(?<i>[^_\s](?:[^_]*?[^_\s])?)_(?![\w_])|`(?<c>[^`]+)`|\[(?<lt>[^\]]+)\]\((?<lu>https?://[^\s)]+)\)|(?<u>https?://[^\s<>""]+)")]
        private static partial Regex EnLineaRegex();

        public static List<AgendaNotaLinea> Lineas(string notas)
        {
            var lineas = new List<AgendaNotaLinea>();
            // CRLF is made into LF first so no "\r" stays at line ends; Linea keeps the index in
            // this split, including lines trimmed later.
            var partes = (notas ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < partes.Length; i++)
            {
                var original = partes[i];
                var texto = original.Trim();
                // Tasks are checked on the untrimmed line, before blank, title or bullet tests, so
                // a task line never becomes a bullet.
                if (AgendaReglas.EsTarea(original, out var hecha, out var tarea))
                    lineas.Add(new AgendaNotaLinea(AgendaNotaBloque.Tarea, tarea, i, hecha));
                else if (texto.Length == 0)
                    lineas.Add(new AgendaNotaLinea(AgendaNotaBloque.Vacio, string.Empty, i));
                else if (texto.StartsWith('#') && texto.TrimStart('#') is var titulo
                    && titulo.StartsWith(' ') && texto.Length - titulo.Length <= 3)
                    // Hasta tres almohadillas cuentan como título.
                    lineas.Add(new AgendaNotaLinea(AgendaNotaBloque.Titulo, titulo.Trim(), i));
                else if (texto.Length > 2 && texto[0] is '-' or '•' or '*' && texto[1] == ' ')
                    lineas.Add(new AgendaNotaLinea(AgendaNotaBloque.Punto, texto[2..].Trim(), i));
                else if (NumeroRegex().Match(texto) is { Success: true } numero)
                    lineas.Add(new AgendaNotaLinea(AgendaNotaBloque.Numero, numero.Groups[2].Value.Trim(), i, Marca: numero.Groups[1].Value + "."));
                else
                    lineas.Add(new AgendaNotaLinea(AgendaNotaBloque.Parrafo, original.TrimEnd(), i));
            }
            // Blank lines at both ends are dropped, so an empty or null note gives an empty list.
            while (lineas.Count > 0 && lineas[^1].Tipo == AgendaNotaBloque.Vacio)
                lineas.RemoveAt(lineas.Count - 1);
            while (lineas.Count > 0 && lineas[0].Tipo == AgendaNotaBloque.Vacio)
                lineas.RemoveAt(0);
            return lineas;
        }

        // Parte el texto en tramos: corrido, en negrita (** o __), en cursiva
        // (* o _), en código (`) o enlaces. Un asterisco o un guion bajo sin par
        // no cuenta, así escribir "2*3" o "rec_banda" no se altera.
        public static List<AgendaNotaParte> Partes(string texto)
        {
            var partes = new List<AgendaNotaParte>();
            if (string.IsNullOrEmpty(texto))
                return partes;

            var fin = 0;
            foreach (Match m in EnLineaRegex().Matches(texto))
            {
                // Text between matches is emitted as plain parts, so concatenating all parts
                // rebuilds the input, minus the markers.
                if (m.Index > fin)
                    partes.Add(new AgendaNotaParte(AgendaNotaEstilo.Texto, texto[fin..m.Index]));
                fin = m.Index + m.Length;
                if (m.Groups["b"].Success)
                    partes.Add(new AgendaNotaParte(AgendaNotaEstilo.Negrita, m.Groups["b"].Value));
                else if (m.Groups["i"].Success)
                    partes.Add(new AgendaNotaParte(AgendaNotaEstilo.Cursiva, m.Groups["i"].Value));
                else if (m.Groups["c"].Success)
                    partes.Add(new AgendaNotaParte(AgendaNotaEstilo.Codigo, m.Groups["c"].Value));
                else if (m.Groups["lu"].Success)
                    partes.Add(AgendaReglas.LinkValido(m.Groups["lu"].Value)
                        ? new AgendaNotaParte(AgendaNotaEstilo.Link, m.Groups["lt"].Value, m.Groups["lu"].Value)
                        : new AgendaNotaParte(AgendaNotaEstilo.Texto, m.Value));
                else
                {
                    // La puntuación que cierra la frase no forma parte de un
                    // enlace pelado.
                    var dir = m.Value.TrimEnd('.', ',', ')', ';', ':', '!', '?');
                    partes.Add(AgendaReglas.LinkValido(dir)
                        ? new AgendaNotaParte(AgendaNotaEstilo.Link, dir, dir)
                        : new AgendaNotaParte(AgendaNotaEstilo.Texto, dir));
                    if (dir.Length < m.Value.Length)
                        partes.Add(new AgendaNotaParte(AgendaNotaEstilo.Texto, m.Value[dir.Length..]));
                }
            }
            if (fin < texto.Length)
                partes.Add(new AgendaNotaParte(AgendaNotaEstilo.Texto, texto[fin..]));
            return partes;
        }

        // Solo el texto: sin ** ni _ ni nada.
        public static string SinMarcas(string texto) =>
            string.Concat(Partes(texto).Select(p => p.Texto));

        // Lo que se manda a copiar: texto plano con casillas, viñetas o
        // números por delante de cada línea.
        public static string Plano(string notas)
        {
            var lineas = Lineas(notas).Select(l => l.Tipo switch
            {
                AgendaNotaBloque.Tarea => (l.Hecha ? "✓ " : "☐ ") + SinMarcas(l.Texto),
                AgendaNotaBloque.Punto => "• " + SinMarcas(l.Texto),
                AgendaNotaBloque.Numero => l.Marca + " " + SinMarcas(l.Texto),
                _ => SinMarcas(l.Texto),
            });
            // Trim also drops spaces left at the start of the first or end of the last line.
            return string.Join('\n', lineas).Trim();
        }

        // El bloc en html: una línea por div, con negrita, cursiva, código y
        // vínculos.
        public static string Html(string notas)
        {
            var sb = new StringBuilder();
            foreach (var linea in Lineas(notas))
            {
                // Inline parts are HTML-encoded before wrapping, so markup typed in a note shows
                // as text.
                var texto = HtmlEnLinea(linea.Texto);
                sb.Append(linea.Tipo switch
                {
                    AgendaNotaBloque.Titulo => $"<div style=\"font-weight:700;margin:8px 0 2px;\">{texto}</div>",
                    AgendaNotaBloque.Punto => $"<div style=\"padding-left:14px;text-indent:-10px;\">•&nbsp;{texto}</div>",
                    AgendaNotaBloque.Numero => $"<div style=\"padding-left:18px;text-indent:-16px;\">{WebUtility.HtmlEncode(linea.Marca)}&nbsp;{texto}</div>",
                    AgendaNotaBloque.Tarea => $"<div>{(linea.Hecha ? "✓" : "☐")}&nbsp;{(linea.Hecha ? $"<s>{texto}</s>" : texto)}</div>",
                    AgendaNotaBloque.Vacio => "<div style=\"height:8px;\"></div>",
                    _ => $"<div>{texto}</div>"
                });
            }
            return sb.ToString();
        }

        private static string HtmlEnLinea(string texto)
        {
            var sb = new StringBuilder();
            foreach (var p in Partes(texto))
            {
                var t = WebUtility.HtmlEncode(p.Texto);
                sb.Append(p.Estilo switch
                {
                    AgendaNotaEstilo.Negrita => $"<strong>{t}</strong>",
                    AgendaNotaEstilo.Cursiva => $"<em>{t}</em>",
                    AgendaNotaEstilo.Codigo => $"<code style=\"background:#e5e7eb;border-radius:4px;padding:0 4px;\">{t}</code>",
                    AgendaNotaEstilo.Link => $"<a href=\"{WebUtility.HtmlEncode(p.Url)}\" style=\"color:#4f46e5;\">{t}</a>",
                    _ => t
                });
            }
            return sb.ToString();
        }
    }
}
