using System.Globalization;
using System.Text.RegularExpressions;

namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// El tamaño de las páginas de un documento: A4 de parida, y <c>a medida</c> cuando hace falta
/// que quepa algo más cuadrado —un afiche o una ficha con fotos caben mejor que en una página
/// larguísima—. Llega como texto («A4», «A3», «300x300»): un agente no sabe
/// de milímetros, y lo que pidió la gente es lo que queda.
/// </summary>
public sealed record HojaDoc(string Nombre, double CortoMm, double LargoMm, double MargenMm)
{
    public static readonly HojaDoc A4 = new("A4", 210, 297, 20);

    // «210x297», «21 x 29,7 cm», «300×300 mm»: lo que un agente manda cuando pide algo a medida.
    private static readonly Regex AMedida = new(@"^(?<a>\d{2,3}(?:[.,]\d+)?)\s*(?:x|×|por)\s*(?<b>\d{2,3}(?:[.,]\d+)?)\s*(?<u>mm|cm)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Del 5×5 a los 60 cm por lado: una tarjeta diminuta o un cartel no cabrían bien.
    private const double MinimoMm = 50, MaximoMm = 600;

    /// <summary>
    /// Lee lo que pidió la persona y devuelve la hoja, con los márgenes a que obliga —un documento
    /// pegado al borde no se lee—, o el porqué no sirve. «Normales», de parida, se
    /// escala a cada hoja; «angostos» y «anchos» los achican o los agrandan.
    /// </summary>
    public static (HojaDoc? Hoja, bool Girada, string? Error) Leer(string? hoja, string? margenes)
    {
        // Each case below assigns corto, largo and nombre, or returns early, so all three are set
        // before the margin step.
        double corto, largo;
        string nombre;
        bool girada = false;

        switch ((hoja ?? string.Empty).Trim().ToLowerInvariant())
        {
            // An empty or missing size falls back to A4; sizes always store the short side first.
            case "a4" or "": (corto, largo, nombre) = (210, 297, "A4"); break;
            case "a5": (corto, largo, nombre) = (148, 210, "A5"); break;
            case "a3": (corto, largo, nombre) = (297, 420, "A3"); break;
            case "a6": (corto, largo, nombre) = (105, 148, "A6"); break;
            case "carta" or "letter": (corto, largo, nombre) = (215.9, 279.4, "Carta"); break;
            case "legal" or "oficio": (corto, largo, nombre) = (215.9, 355.6, "Oficio"); break;

            default:
                var m = AMedida.Match((hoja ?? string.Empty).Trim().ToLowerInvariant());
                if (!m.Success)
                    return (null, false, $"No entiendo la hoja «{hoja}»: A4, A5, A3, A6, carta, oficio, o a medida «ancho x alto» en milímetros (100x150).");

                // Centimetres are scaled to millimetres, so "21 x 29,7 cm" becomes 210 by 297.
                var receta = m.Groups["u"].Value == "cm" ? 10 : 1;
                var a = Numero(m.Groups["a"].Value) * receta;
                var b = Numero(m.Groups["b"].Value) * receta;
                // Bounds are checked after unit conversion, so "4x30 cm" (40 by 300 mm) fails on
                // the short side.
                if (Math.Min(a, b) < MinimoMm || Math.Max(a, b) > MaximoMm)
                    return (null, false, $"La hoja a medida va de {MinimoMm} a {MaximoMm} mm por lado.");

                // The name keeps the order as typed, while corto and largo are sorted below.
                nombre = $"{a:0.#}x{b:0.#} mm";
                (corto, largo) = (Math.Min(a, b), Math.Max(a, b));
                // Only a custom size can come back turned; standard names are always portrait.
                girada = a > b;   // «300x200» es apaisado: la hoja va de lado, el texto no
                break;
        }

        // Los márgenes de parida escalan a la hoja; la persona los ajusta con «normales»,
        // «angostos», «anchos» o con los milímetros directos.
        var margen = Math.Min(20, corto * 0.095);
        // Default margin is 9.5% of the short side capped at 20 mm: A4 gets 19.95, A6 about 9.98.
        var resuelto = (margenes ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "normal" or "normales" or "" => margen,
            "chicos" or "angostos" or "angosto" or "chico" => margen * 0.6,
            "anchos" or "grande" or "grandes" or "ancho" => margen * 1.5,
            var s when double.TryParse(s.Replace("mm", string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var mm) => mm,
            _ => -1,
        };

        // -1 marks unparseable text; a negative number typed in mm also lands here.
        if (resuelto < 0)
            return (null, false, $"No entiendo los márgenes «{margenes}»: normales, angostos, anchos o los milímetros.");

        // Menos de 4 mm pega el texto al borde; más de un cuarto del lado corto no le deja dónde escribir.
        if (resuelto < 4 || resuelto > corto * 0.25)
            return (null, false, $"El margen va de 4 a {(corto * 0.25):0} mm en esa hoja.");

        // The returned sheet always has corto <= largo and a margin between 4 mm and a quarter of
        // corto.
        return (new HojaDoc(nombre, corto, largo, resuelto), girada, null);
    }

    /// <summary>
    /// Safe to parse without TryParse because the regex only lets digits with one comma or dot
    /// through.
    /// </summary>
    private static double Numero(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
}
