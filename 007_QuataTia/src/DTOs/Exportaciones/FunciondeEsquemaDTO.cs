using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{

    /// <summary>
    /// Resultado de una accion sobre las filas de un informe.
    /// `Resultado` lleva el texto que el front muestra al operador.
    /// </summary>
    public class AccionFilasResponseDTO
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string Resultado { get; set; } = string.Empty;
        /// <summary>
        /// Ok and Mal count rows that succeeded and failed. Resultado carries the text shown to the
        /// operator.
        /// </summary>
        public int Ok { get; set; }
        public int Mal { get; set; }
    }

    /// <summary>
    /// Renglón de detalle precargado de un informe.
    /// </summary>
    public class RenglonPrecargaDTO
    {
        public string CodArt { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public decimal? Precio { get; set; }
        public decimal? Descuento { get; set; }
        public decimal? Iva { get; set; }
        public string? Descripcion { get; set; }
        /// <summary>
        /// Non-nullable, unlike Precio, Descuento and Iva. Omitting it gives 0.
        /// </summary>
        public decimal Presen { get; set; }
        /// <summary>
        /// The three Origen fields identify the source row. Their types differ (int, short, int).
        /// </summary>
        public int CtrAsiOrigen { get; set; }
        public short CtrRegOrigen { get; set; }
        public int NumintOrigen { get; set; }
    }

    public static class SalidaExportacionFormato
    {
        /// <summary>
        /// This reads the raw stored format, not the cleaned mask, so keyword detection works
        /// whatever segment the keyword is in.
        /// </summary>
        public static bool EsOculto(string? format) => Contiene(format, "oculto");

        public static bool EsTotal(string? format) => Contiene(format, "total");

        /// <summary>
        /// Devuelve solo la mascara real de formato (ej: "{0:C2}", "{0:dd/MM/yyyy HH:mm}, {0:n}").
        /// El format almacenado en ZEXDET mezcla mascara + palabras clave OCULTO/TOTAL
        /// separadas por pipes (legado). Aca lo limpiamos para que la grilla muestre
        /// solo el formato numerico/fecha.
        ///
        /// Reglas:
        ///  - Si la mascara viene envuelta en {0: } -- se extrae el contenido interno.
        ///  - "CURRENCY" (sin distinguir mayusculas) -- se traduce a "C2".
        ///  - "$" -- se traduce a "$ #,0.00".
        ///  - Decimales con COMA (es-AR / legacy) -- se intercambian coma y punto
        ///    para dejar la mascara en convencion estilo inglés.
        /// </summary>
        public static string MascaraParaGrilla(string? format)
        {
            // Keywords and pipe segments are stripped before any rule below runs. For example
            // "OCULTO|{0:C2}" reaches the brace step as "{0:C2}".
            var mascara = ExtraerMascara(format);
            if (string.IsNullOrEmpty(mascara)) return string.Empty;

            // Mascara en { } -- despegar contenido interno.
            var conLlaves = System.Text.RegularExpressions.Regex.Match(mascara, @"^\{0:(.+)\}$");
            // The braces are removed before the CURRENCY and "$" checks, so "{0:CURRENCY}" also
            // becomes "C2".
            if (conLlaves.Success)
                mascara = conLlaves.Groups[1].Value;

            // CURRENCY and "$" return immediately and never reach the comma swap.
            if (mascara.Equals("CURRENCY", System.StringComparison.OrdinalIgnoreCase))
                return "C2";

            // "$" exacto — formato canonico de moneda.
            if (mascara == "$")
                return "$ #,0.00";

            // Decimales con COMA del locale es-AR / convención legacy:
            // si la mascara termina en coma seguida de 1-6 dígitos se
            // intercambian coma y punto: "n,2" -> "n.2", "0,00" -> "0.00",
            // "N4" (no tiene coma) queda igual.
            if (System.Text.RegularExpressions.Regex.IsMatch(mascara, @",\d{1,6}\s*$"))
            {
                // A placeholder character makes the swap two-way: "#.##0,00" becomes "#,##0.00". A
                // plain Replace pair would turn every separator into the same character.
                mascara = mascara.Replace('.', '\u0001').Replace(',', '.').Replace('\u0001', ',');
            }

            return mascara;
        }

        private static string ExtraerMascara(string? format)
        {
            // Null and whitespace-only input give an empty mask, which MascaraParaGrilla returns
            // as string.Empty.
            var f = (format ?? string.Empty).Trim();
            if (f.Length == 0) return string.Empty;

            // Mezcla de palabras clave y mascara separadas por pipes.
            // Juntamos los segmentos que no sean palabras clave reservadas.
            var segmentos = f.Split('|');
            var mascaras = new List<string>();
            foreach (var seg in segmentos)
            {
                var trim = seg.Trim();
                if (trim.Length == 0) continue;
                // A segment that is exactly "s", in any case, is discarded like a keyword. For
                // example "s|N2" yields "N2".
                if (trim.Equals("s", System.StringComparison.OrdinalIgnoreCase)) continue;

                // OCULTO/TOTAL aparecen a veces antes o despues de la mascara
                // (ej: "OCULTO MM" o "MM OCULTO"); se quitan.
                trim = System.Text.RegularExpressions.Regex.Replace(trim, @"^\s*(oculto|total)(\s+|$)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                // One keyword is stripped from each end, on a word boundary. "OCULTO MM" and "MM
                // total" both leave "MM", while "TOTALES" is not touched by these patterns.
                trim = System.Text.RegularExpressions.Regex.Replace(trim, @"(\s+|^)(oculto|total)\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

                if (trim.Length == 0) continue;
                // This catches a segment that still equals a keyword after trimming, so it never
                // becomes a mask.
                if (trim.Equals("oculto", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (trim.Equals("total", System.StringComparison.OrdinalIgnoreCase)) continue;

                mascaras.Add(trim);
            }

            // Surviving segments are rejoined with '|'. "N2|OCULTO|dd" therefore yields "N2|dd".
            return string.Join("|", mascaras);
        }

        private static bool Contiene(string? format, string clave)
        {
            // This is a case-insensitive substring test, so any format containing the word
            // matches, including inside longer text. Null or blank returns false.
            if (string.IsNullOrWhiteSpace(format)) return false;
            return format.Contains(clave, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
