/*
 * Builds chart colors from hex strings. A palette name maps either to a fixed eight-entry table or
 * to eight colors derived from a base color, and each entry then passes through AlModo so it can
 * be seen on a dark or light board. Every method that reads a color goes through Rgb, which swaps
 * in the first SabioClaro entry when Normalizar rejects the input, so a malformed color gets a
 * fallback instead of an exception. Mezclar, RotarTono and Luminancia are the building blocks, and
 * Hex writes their results back.
 */
using System;
using System.Globalization;
using System.Linq;

namespace QuataTia.DTOs.Tableros
{
    public static class TableroColores
    {
        /// <summary>Verde y rojo de la paleta del modo pedido.</summary>
        public static (string Verde, string Rojo) SumaResta(bool oscuro)
        {
            // Takes the third and eighth entries of the mode's built-in table. Unlike Paleta's
            // output, these do not go through AlModo.
            return oscuro ? (SabioOscuro[2], SabioOscuro[7]) : (SabioClaro[2], SabioClaro[7]);
        }

        /// <summary>Colores de series y anillos en el modo pedido.</summary>
        public static string[] Paleta(string paleta, bool oscuro, string empresa = null, string acento = null)
        {
            // Unknown or null names fall to the mode's default table. "empresa" and "tonos" derive
            // colors from a base, falling back to the first SabioClaro entry when no given color
            // normalizes; "tonos" tries acento before empresa.
            var colores = paleta switch
            {
                "vivos" => Vivos,
                "pastel" => Pastel,
                "oceano" => Oceano,
                "atardecer" => Atardecer,
                "bosque" => Bosque,
                "sobria" => Sobria,
                "empresa" => Armonicos(Normalizar(empresa) ?? SabioClaro[0]),
                "tonos" => Tonos(Normalizar(acento) ?? Normalizar(empresa) ?? SabioClaro[0], oscuro),
                _ => oscuro ? SabioOscuro : SabioClaro,
            };
            // Returns a new array of adjusted colors, so callers never hold the static tables
            // themselves.
            return colores.Select(c => AlModo(c, oscuro)).ToArray();
        }

        /// <summary>Tres pasos hacia el fondo, el color y un paso hacia el contraste.</summary>
        public static string[] Rampa(string color, bool oscuro)
        {
            // Worked example in light mode with base #2a78d6: the first step mixes 85% toward
            // white, so red becomes 42 + (255 - 42) * 0.85 ≈ 223. The five entries run from near
            // the background, through the base, to one darker step.
            var b = Normalizar(color) ?? SabioClaro[0];
            return oscuro
                ? new[] { Mezclar(b, "#1e1e1e", 0.80), Mezclar(b, "#1e1e1e", 0.55), Mezclar(b, "#1e1e1e", 0.28), b, Mezclar(b, "#ffffff", 0.30) }
                : new[] { Mezclar(b, "#ffffff", 0.85), Mezclar(b, "#ffffff", 0.60), Mezclar(b, "#ffffff", 0.30), b, Mezclar(b, "#000000", 0.30) };
        }

        /// <summary>Acepta "#rrggbb" y los abreviados "#rgb"; devuelve null si no es un color.</summary>
        public static string Normalizar(string color)
        {
            // Null becomes empty, so null input returns null instead of throwing. Surrounding
            // spaces and every leading '#' are removed, and letters are lowered.
            var c = (color ?? string.Empty).Trim().TrimStart('#').ToLowerInvariant();
            // Shorthand doubles each digit, so "#F0a" becomes "ff00aa".
            if (c.Length == 3) c = string.Concat(c.Select(ch => new string(ch, 2)));
            // Anything other than six hex digits after expansion returns null, including empty
            // input.
            return c.Length == 6 && c.All(Uri.IsHexDigit) ? "#" + c : null;
        }

        /// <summary>Se acerca a otro color en proporción t (0 el mismo, 1 el otro).</summary>
        public static string Mezclar(string color, string otro, double t)
        {
            // Both colors go through Rgb, so invalid input is replaced by the fallback rather than
            // rejected. t is not limited to 0–1; values outside that range extrapolate, and Hex
            // clamps each channel.
            var (r1, g1, b1) = Rgb(color);
            var (r2, g2, b2) = Rgb(otro);
            return Hex(r1 + (r2 - r1) * t, g1 + (g2 - g1) * t, b1 + (b2 - b1) * t);
        }

        /// <summary>Cuánta luz percibe el ojo en el color.</summary>
        public static double Luminancia(string color)
        {
            double Canal(int v)
            {
                // Converts an sRGB channel to linear light, using the WCAG relative-luminance
                // formula with its 0.03928 threshold.
                double x = v / 255.0;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            var (r, g, b) = Rgb(color);
            // Weights the linear channels, giving 0 for black and 1 for white.
            return 0.2126 * Canal(r) + 0.7152 * Canal(g) + 0.0722 * Canal(b);
        }

        /// <summary>Texto negro o blanco, según cuál se lea mejor sobre el color dado.</summary>
        public static string TextoSobre(string fondo)
        {
            double l = Luminancia(fondo);
            // Contrast ratios are (lighter + 0.05) / (darker + 0.05); white has luminance 1, which
            // gives the 1.05 numerator, and the dark text is #1a1a1a rather than pure black.
            double conBlanco = 1.05 / (l + 0.05);
            double conNegro = (l + 0.05) / (Luminancia("#1a1a1a") + 0.05);
            // A tie picks white. Example: luminance 0.18 gives 1.05 / 0.23 ≈ 4.57 against white,
            // and about 0.23 / 0.060 ≈ 3.8 against #1a1a1a (luminance ≈ 0.0103), so the text is
            // white.
            return conBlanco >= conNegro ? "#ffffff" : "#1a1a1a";
        }

        /// <summary>Gira el tono del color los grados pedidos.</summary>
        public static string RotarTono(string color, double grados)
        {
            var (r, g, b) = Rgb(color);
            // HSL-to-RGB helper: p and q are the lower and upper lightness bounds, and t is one
            // channel's hue offset on a 0–1 scale.
            double Tono(double a, double c, double t)
            {
                // Wraps t once in each direction, which is enough because the offsets passed
                // differ by at most 1/3 from a hue already in 0–1.
                if (t < 0) t += 1; if (t > 1) t -= 1;
                if (t < 1.0 / 6) return a + (c - a) * 6 * t;
                if (t < 1.0 / 2) return c;
                if (t < 2.0 / 3) return a + (c - a) * (2.0 / 3 - t) * 6;
                return a;
            }
            double rr = r / 255.0, gg = g / 255.0, bb = b / 255.0;
            double max = Math.Max(rr, Math.Max(gg, bb)), min = Math.Min(rr, Math.Min(gg, bb));
            // RGB to HSL: lightness is the midpoint of the largest and smallest channel, and grays
            // (max == min) keep hue and saturation at zero.
            double l = (max + min) / 2, h = 0, s = 0;
            if (max != min)
            {
                double d = max - min;
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                // Hue is found in sixths of the circle according to the largest channel; adding 6
                // keeps the red case positive when blue exceeds green.
                h = max == rr ? (gg - bb) / d + (gg < bb ? 6 : 0) : max == gg ? (bb - rr) / d + 2 : (rr - gg) / d + 4;
                h *= 60;
            }
            // Wraps the rotated hue into 0–360 even for negative degrees: hue 20 rotated by -40
            // gives ((-20 % 360) + 360) % 360 = 340.
            h = (((h + grados) % 360) + 360) % 360;
            h /= 360;

            // Grays have no hue to turn, so they come back unchanged apart from rounding.
            if (s == 0) return Hex(l * 255, l * 255, l * 255);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            // Red, green and blue use hue offsets of +1/3, 0 and -1/3.
            return Hex(Tono(p, q, h + 1.0 / 3) * 255, Tono(p, q, h) * 255, Tono(p, q, h - 1.0 / 3) * 255);
        }

        /// <summary>El color y siete variantes con el tono girado.</summary>
        static string[] Armonicos(string color) => new[] { 0.0, 180, 40, 220, -40, 140, 90, 270 }
            .Select(g => RotarTono(color, g)).ToArray();

        /// <summary>Variantes del mismo tono, alternando hacia la luz y hacia el fondo.</summary>
        static string[] Tonos(string color, bool oscuro)
        {
            var hacia = oscuro ? "#ffffff" : "#000000";   // sobre oscuro sube la luz
            var atras = oscuro ? "#000000" : "#ffffff";
            // Puts the base first, then seven mixes alternating between the two directions with
            // differing amounts, so neighboring series differ in lightness.
            return new[] { color, Mezclar(color, hacia, 0.30), Mezclar(color, atras, 0.40), Mezclar(color, hacia, 0.50),
                Mezclar(color, atras, 0.60), Mezclar(color, hacia, 0.15), Mezclar(color, atras, 0.25), Mezclar(color, hacia, 0.65) };
        }

        /// <summary>El color aclarado sobre un tablero oscuro y oscurecido sobre uno claro, para que siempre se vea.</summary>
        static string AlModo(string color, bool oscuro)
        {
            // Only extreme colors change; every other color is returned exactly as given.
            double l = Luminancia(color);
            if (oscuro && l < 0.08) return Mezclar(color, "#ffffff", 0.35);   // casi negro: aclarado
            if (!oscuro && l > 0.72) return Mezclar(color, "#000000", 0.20);  // casi blanco: hundido
            return color;
        }

        static (int R, int G, int B) Rgb(string color)
        {
            // Invalid input becomes the first SabioClaro entry, so the parsing below always sees
            // "#" plus six hex digits.
            var c = Normalizar(color) ?? SabioClaro[0];
            return (int.Parse(c.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(c.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(c.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Each channel is clamped to 0–255 and rounded with Math.Round's default
        /// round-half-to-even before being written as two lowercase hex digits.
        /// </summary>
        static string Hex(params double[] rgb) => "#" + string.Concat(rgb.Select(v =>
            ((int)Math.Round(Math.Clamp(v, 0, 255))).ToString("x2", CultureInfo.InvariantCulture)));
        /// <summary>
        /// Each table has eight entries, and Armonicos and Tonos also return eight, so every
        /// palette Paleta builds has eight colors.
        /// </summary>
        static readonly string[] SabioClaro = { "#eb6834","#2a78d6","#1baf7a","#eda100","#e87ba4","#008300","#6250d6","#e34948" };
        static readonly string[] SabioOscuro = { "#d95926","#3987e5","#199e70","#c98500","#d55181","#008300","#9085e9","#e66767" };
        static readonly string[] Vivos = { "#7c3aed","#06b6d4","#f43f5e","#f59e0b","#10b981","#3b82f6","#ec4899","#84cc16" };
        static readonly string[] Pastel = { "#7aa6f0","#f2a65a","#6fcf97","#f28b9b","#b49cf0","#5fc9c9","#e8c547","#9bb0c9" };
        static readonly string[] Oceano = { "#0284c7","#14b8a6","#6366f1","#0ea5e9","#0d9488","#38bdf8","#4f46e5","#22d3ee" };
        static readonly string[] Atardecer = { "#f97316","#e11d48","#f59e0b","#c026d3","#ef4444","#fb923c","#a855f7","#eab308" };
        static readonly string[] Bosque = { "#16a34a","#65a30d","#0d9488","#ca8a04","#15803d","#84cc16","#047857","#a16207" };
        static readonly string[] Sobria = { "#334155","#3b82f6","#64748b","#0ea5e9","#94a3b8","#6366f1","#475569","#38bdf8" };
    }
}
