using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Arma un codigo corto y legible a partir de un nombre: las palabras del texto (o su
    /// comienzo, si no entran enteras) pegadas una tras otra, dejando las palabras cortas
    /// enteras ("CASACHINA"). Tildes a sin tilde y mayusculas; simbolos y puntuacion descartados.
    /// Parametros:
    ///   texto - nombre de entrada (puede ser null).
    ///   largo - maximo de caracteres del codigo resultante.
    /// Returns:
    ///   El codigo, o la cadena vacia si el texto no trae ninguna palabra util.
    /// </summary>
    public static class CodigoLegible
    {
        public static string Armar(string texto, int largo)
        {
            // FormD splits each accented letter into its base letter plus a combining mark, so
            // dropping the marks below leaves the plain letter. Null becomes empty text and yields
            // "".
            string sinTildes = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
            StringBuilder limpio = new StringBuilder();
            foreach (char c in sinTildes)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)   // se descartan las tildes
                {
                    // Symbols turn into spaces rather than being removed, so "CASA-CHINA" still
                    // splits into two words.
                    limpio.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');    // todo lo demas se vuelve separador
                }
            }

            // Palabras utiles: descarta las de una sola letra ("P" de piso, "N" de numero) -
            // son ruido en un codigo - salvo los numeros, que si significan ("2" de nivel 2).
            List<string> palabras = limpio.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length > 1 || char.IsDigit(p[0]))
                .ToList();

            string codigo = string.Concat(palabras);
            // This also returns "" when no useful word remains.
            if (codigo.Length <= largo)      // un codigo legible completo es la mejor opcion
            {
                return codigo;
            }

            // Si no entra entero, a cada palabra le toca el mismo pedazo inicial - las
            // palabras cortas quedan enteras ("PISO"/"NV"), las largas se acortan.
            int porPalabra = Math.Max(2, largo / Math.Max(1, palabras.Count));
            // Example: largo 8 with CASA, GRANDE, CHINA gives 8/3 = 2 per word, so "CAGRCH" (6
            // characters).
            string acortado = string.Concat(palabras.Select(p => p.Substring(0, Math.Min(p.Length, porPalabra))));
            // The minimum of 2 per word can exceed largo. With largo 5 and four words, the result
            // is 8 characters, cut to 5.
            if (acortado.Length > largo)
            {
                return acortado.Substring(0, largo);    // muchisimas palabras en un codigo chico: se trunca
            }

            return acortado;
        }
    }
}
