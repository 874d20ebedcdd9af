using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.Services.WhatsAppIA
{
    /// <summary>
    /// Normas del JSON de políticas de WhatsApp IA: los topes de largo y la normalización que se aplica
    /// antes de guardar. Puro y sin estado.
    /// </summary>
    public static class WiaPoliticaNormas
    {
        /// <summary>Largo máximo de <c>LoQueSabe</c>.</summary>
        public const int MaxLoQueSabe = 6000;

        /// <summary>Largo máximo de <c>Nunca</c>.</summary>
        public const int MaxNunca = 1500;

        /// <summary>Deja la política en su forma normal: dominios acotados, hora normalizada, listas sin
        /// repetidos. Un valor que se salga del dominio vuelve al default.</summary>
        public static WiaPoliticaDTO Normalizar(WiaPoliticaDTO p)
        {
            p.NombreAsistente = (p.NombreAsistente ?? string.Empty).Trim();
            if (p.NombreAsistente.Length > 40)
            {
                p.NombreAsistente = p.NombreAsistente[..40];
            }

            // Any value other than exactly "usted", including null or different casing, becomes
            // "vos".
            p.Trato = p.Trato == "usted" ? "usted" : "vos";

            // Days outside 1 to 7 are dropped, and the rest are deduplicated and sorted. For
            // example, [7, 3, 3, 9] becomes [3, 7].
            p.DiasHorario = (p.DiasHorario ?? []).Where(d => d is >= 1 and <= 7).Distinct().Order().ToList();
            // Any time TimeOnly can parse is rewritten as 24-hour "HH:mm", so "9:05" becomes
            // "09:05". Unparseable text falls back to the default.
            p.HoraDesde = Hora(p.HoraDesde, "09:00");
            p.HoraHasta = Hora(p.HoraHasta, "18:00");

            p.Rubros = (p.Rubros ?? []).Where(r => r > 0).Distinct().ToList();
            p.Marcas = (p.Marcas ?? []).Where(m => m > 0).Distinct().ToList();

            // Pairs missing either side are dropped. Dice is trimmed and lowercased, while Buscar
            // keeps its case. The 200-entry cap applies after filtering, and duplicates are not
            // removed.
            p.Sinonimos = (p.Sinonimos ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s.Dice) && !string.IsNullOrWhiteSpace(s.Buscar))
                .Select(s => new WiaSinonimoDTO { Dice = s.Dice.Trim().ToLowerInvariant(), Buscar = s.Buscar.Trim() })
                .Take(200)
                .ToList();

            p.MostrarIva = p.MostrarIva == "sin" ? "sin" : "con";
            // Only "hay", "cantidad" and "nada" are kept; anything else becomes "tienda".
            p.MostrarStock = p.MostrarStock is "hay" or "cantidad" or "nada" ? p.MostrarStock : "tienda";
            // Negative amounts are raised to 0. The minimum and maximum are not compared with each
            // other.
            p.MontoMinimo = Math.Max(0m, p.MontoMinimo);
            p.MontoMaximo = Math.Max(0m, p.MontoMaximo);

            // Tool names are deduplicated without regard to case, keeping the first spelling seen.
            p.HerramientasApagadas = (p.HerramientasApagadas ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            p.Nunca = Recortar(p.Nunca, MaxNunca);
            p.LoQueSabe = Recortar(p.LoQueSabe, MaxLoQueSabe);

            return p;
        }

        /// <summary>La hora como <c>"HH:mm"</c>. Lo que no se entiende, el default.</summary>
        private static string Hora(string valor, string defecto)
            => TimeOnly.TryParse(valor, out var t) ? t.ToString("HH:mm") : defecto;

        private static string Recortar(string texto, int max)
        {
            texto = (texto ?? string.Empty).Trim();
            // The text is trimmed before the length check, so surrounding whitespace does not
            // count toward the limit.
            return texto.Length <= max ? texto : texto[..max];
        }
    }
}
