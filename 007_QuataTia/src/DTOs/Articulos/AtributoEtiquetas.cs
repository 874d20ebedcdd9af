using System.Globalization;
using System.Text;

namespace QuataTia.DTOs.Articulos
{
    /// <summary>
    /// Las etiquetas de un atributo de texto: una celda guarda varias separadas por coma, y se
    /// comparan sin distinguir mayúsculas, tildes ni espacios de más.
    /// </summary>
    public static class AtributoEtiquetas
    {
        public const char Separador = ',';

        /// <summary>La forma con que se comparan: minúsculas, sin tildes y con un solo espacio entre palabras.</summary>
        public static string Normalizar(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
            var sb = new StringBuilder();
            foreach (char c in texto.Trim().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                    continue;
                }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Las etiquetas de una celda, recortadas y sin las vacías.</summary>
        public static List<string> Separar(string? valor) =>
            (valor ?? string.Empty).Split(Separador).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

        /// <summary>Las etiquetas en una celda, separadas por coma y espacio.</summary>
        public static string Unir(IEnumerable<string> etiquetas) =>
            string.Join(Separador + " ", etiquetas.Select(e => e.Trim()).Where(e => e.Length > 0));

        /// <summary>Si la celda lleva la etiqueta.</summary>
        public static bool Tiene(string? valor, string? etiqueta)
        {
            string buscada = Normalizar(etiqueta);
            return buscada.Length > 0 && Separar(valor).Any(e => Normalizar(e) == buscada);
        }

        /// <summary>Si el texto guarda más de una etiqueta.</summary>
        public static bool EsMultiple(string? valor) => Separar(valor).Count > 1;
    }
}
