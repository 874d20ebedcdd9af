using QuataTia.DTOs.Faenas;

namespace QuataTia.Calculators.Faenas;

/// <summary>
/// Calculador puro del programa de faena (medias → mostrador). Sin base: las medias se extraen y recalculan
/// al guardar, así la planificación recorre el desglose (faena / días del ciclo / tareas).
///
/// Ciclo entre faena y mostrador (hábiles):
///  - Quincena (Q)  : + 1 → cuartear
///  - Delantero (D) : + 1 → cuartear → + 2 → deshuesar   (4 hábiles entre faena y mostrador)
///  - Cola (C)      : + 1 → cuartear
///  - Media (M)     : + 1 → estaqueo
/// </summary>
public static class PedidoPlantaCalculator
{
    /// <summary>Anclas generales de trabajo (se ubican en un día de disponibilidad).</summary>
    public static class Tarea { public const string Cuartear = "Mandar a cuartear"; }

    /// <summary>Texto de la tarea de desposte, con el tipo elegido si lo hay.</summary>
    public static string TextoDesposte(string? nombre)
    {
        // Null and whitespace-only names collapse to the plain "Mandar a desposte" text with no
        // parentheses.
        var n = (nombre ?? string.Empty).Trim();
        return string.IsNullOrEmpty(n) ? "Mandar a desposte" : $"Mandar a desposte ({n})";
    }

    /// <summary>
    /// Relies on PedidoMediasCalculator.NombreDia for the weekday name, so this label and the
    /// compact one below can differ for the same day.
    /// </summary>
    public static string EtiquetaColumnaFaena(short dia) => $"Faena {PedidoMediasCalculator.NombreDia(dia)}";

    /// <summary>Encabezado compacto "Fae Lu", "Fae Ma"… para la grilla del programa.</summary>
    public static string EtiquetaCortaFaena(short dia) => dia switch
    {
        1 => "Fae Lu", 2 => "Fae Ma", 3 => "Fae Mi", 4 => "Fae Ju", 5 => "Fae Vi", _ => $"Fae {dia}"
    };

    /// <summary>"Día de faena" al abrir el pedido: se conserva si ya viene y se ofrece; si no coincide con los
    /// cargados, se ancla el más próximo entre los ofrecidos. Null si no hay ninguno ofrecido o si el día no es hábil.</summary>
    public static short? AjustarDiaFaena(short? dia, IReadOnlyCollection<short> validos)
    {
        // Only weekdays 1..5 are kept, deduplicated and sorted, so duplicates or weekend days in
        // the offered list never change the answer.
        var ofrecidos = (validos ?? Array.Empty<short>()).Where(d => d is >= 1 and <= 5).Distinct().OrderBy(d => d).ToList();
        if (ofrecidos.Count == 0) return null;
        if (dia is >= 1 and <= 5 && ofrecidos.Contains(dia.Value)) return dia;
        // Picks the closest offered day, and on a tie the earlier one: with day 3 and offers {2,4}
        // this returns 2.
        if (dia is >= 1 and <= 5) return ofrecidos.OrderBy(v => Math.Abs(v - dia.Value)).ThenBy(v => v).First();
        // A day outside 1..5, or a null day, gives null even when there are offered days.
        return null;
    }

    /// <summary>Medias de faena de una boca, por día de faena y calidad, con la parte de cuarteo
    /// (el mismo agrupado que <see cref="PedidoMediasCalculator.PorFaena"/>).</summary>
    public static List<PedidoFaenaMedias> AgruparPorDiaFaena(IReadOnlyList<PedidoCantidadDia> lineas, IReadOnlyList<PedidoFormaRegla> formas)
        => PedidoMediasCalculator.PorFaena(lineas, formas);

    /// <summary>
    /// Monday=1 … Friday=5; every day in this calculator stays inside this range and wraps from 5
    /// back to 1.
    /// </summary>
    public static readonly short[] DiasHabiles = { 1, 2, 3, 4, 5 };

    /// <summary>Plazos por defecto (el default de referencia del mostrador).</summary>
    public static readonly PedidoPlazoRegla[] PlazosPorDefecto =
    {
        new() { Familia = "M", Etapa = "E", DiasOf = 1 },
        new() { Familia = "Q", Etapa = "Q", DiasOf = 1 }, new() { Familia = "Q", Etapa = "E", DiasOf = 2 },
        new() { Familia = "D", Etapa = "Q", DiasOf = 1 }, new() { Familia = "D", Etapa = "D", DiasOf = 2 },
        new() { Familia = "D", Etapa = "E", DiasOf = 4 },
        new() { Familia = "C", Etapa = "Q", DiasOf = 1 }, new() { Familia = "C", Etapa = "E", DiasOf = 2 },
    };

    /// <summary>
    /// Accumulates the halves per (faena day, forma) so each forma yields one task per day.
    /// </summary>
    private sealed class FormaFaena
    {
        public string Familia { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int Cantidad { get; set; }
    }

    /// <summary>Líneas con día de faena + los días de faena → programa (desglose por faena / días del
    /// ciclo / tareas). Las líneas sin día o con piezas en 0 se ignoran.</summary>
    public static PedidoPlantaPrograma CalcularPrograma(
        IReadOnlyList<PedidoPlantaLinea> lineas,
        IReadOnlyList<PedidoPlazoRegla> plazos,
        IReadOnlyList<short> diasFaena,
        IReadOnlyList<PedidoPlantaTipoDesposte>? tiposDesposte = null)
    {
        // An empty rule list falls back to the defaults entirely; a partial list is not merged
        // with them, so a missing pair falls back to the literal defaults below.
        var pl = plazos.Count > 0 ? plazos : PlazosPorDefecto;
        var resultado = new PedidoPlantaPrograma();
        var cuarteoPorDia = new Dictionary<short, int>();
        var formas = new Dictionary<(short Dia, int Forma), FormaFaena>();

        // Lines whose day is outside 1..5, or with zero or negative halves, are dropped before any
        // total is touched.
        foreach (var l in lineas.Where(l => l.DiaFaena is >= 1 and <= 5 && l.Medias > 0))
        {
            // Quality 0 or negative is counted as quality 1.
            var calidad = l.Calidad > 0 ? l.Calidad : 1;
            var fam = (l.Familia ?? string.Empty).Trim().ToUpperInvariant();
            // Family C is left out of the faena-by-quality totals but still counts toward
            // quartering.
            if (fam is "M" or "Q" or "D") SumarCalidad(resultado.FaenaPorCalidad, calidad, l.DiaFaena, l.Medias);
            // Family M is not quartered, so it never adds to the quartering task count.
            if (fam is "Q" or "D" or "C") Sumar(cuarteoPorDia, l.DiaFaena, l.Medias);
            // Forma 0 or negative, or an unknown family, produces no forma task.
            if (l.Forma > 0 && (fam == "M" || fam == "Q" || fam == "D" || fam == "C"))
            {
                var k = (l.DiaFaena, l.Forma);
                // The family and name of the first line seen for a (day, forma) pair win; later
                // lines only add quantity.
                if (!formas.TryGetValue(k, out var f)) { f = new FormaFaena { Familia = fam, Nombre = (l.Nombre ?? string.Empty).Trim() }; formas[k] = f; }
                f.Cantidad += l.Medias;
            }
        }

        // An empty list means the whole week; otherwise out-of-range and duplicate days are
        // dropped, so a list with only invalid days yields no tasks at all.
        IReadOnlyList<short> dias = diasFaena.Count == 0
            ? DiasHabiles
            : diasFaena.Where(d => d is >= 1 and <= 5).Distinct().OrderBy(d => d).ToList();

        // One quartering offset serves every family, taken from the C rule first, then D, then Q,
        // and finally 1.
        var offQ = Offset(pl, "C", "Q") ?? Offset(pl, "D", "Q") ?? Offset(pl, "Q", "Q") ?? 1;
        var offD2 = Offset(pl, "D", "D") ?? 2;
        var offMe = Offset(pl, "M", "E") ?? 1;

        // A quartering task is emitted for every planned day even when its count is 0.
        foreach (var faena in dias)
        {
            resultado.Tareas.Add(new PedidoPlantaTarea
            {
                DiaFaena = faena, DiaTrabajo = Avanzar(faena, offQ),
                Tarea = Tarea.Cuartear, Cantidad = cuarteoPorDia.GetValueOrDefault(faena),
            });

            // Formas with a total of 0 are skipped; the rest print 10, then 11, then the others by
            // number.
            foreach (var x in formas.Where(x => x.Key.Dia == faena && x.Value.Cantidad > 0).OrderBy(x => OrdenForma(x.Key.Forma)))
            {
                var fam = x.Value.Familia;
                // Q and C formas move by the quartering offset, D by the D/D rule and M by the M/E
                // rule.
                var avance = fam is "Q" or "C" ? offQ : fam == "D" ? offD2 : offMe;
                resultado.Tareas.Add(new PedidoPlantaTarea
                {
                    DiaFaena = faena, DiaTrabajo = Avanzar(faena, avance),
                    Tarea = TextoForma(x.Key.Forma, x.Value.Nombre),
                    Cantidad = x.Value.Cantidad,
                });
            }
        }

        return resultado;
    }

    /// <summary>Orden de impresión de las formas dentro del día (convención operativa): primero la 10,
    /// después la 11. El resto queda después, por número.</summary>
    private static int OrdenForma(int id) => id switch { 10 => 0, 11 => 1, _ => id + 2 };

    /// <summary>Texto de la tarea por forma: "N · Nombre" (o solo N si no tiene nombre).</summary>
    private static string TextoForma(int id, string nombre)
        => string.IsNullOrEmpty(nombre) ? id.ToString() : $"{id} · {nombre}";

    /// <summary>
    /// Steps over working days only and wraps: Avanzar(4, 2) gives 1 (Thu → Fri → Mon). Zero or
    /// negative dias returns the same day.
    /// </summary>
    public static short Avanzar(short dia, int dias) { var d = dia; for (var i = 0; i < dias; i++) d = d >= 5 ? (short)1 : (short)(d + 1); return d; }
    /// <summary>
    /// Mirror of Avanzar: Retroceder(1, 2) gives 4.
    /// </summary>
    public static short Retroceder(short dia, int dias) { var d = dia; for (var i = 0; i < dias; i++) d = d <= 1 ? (short)5 : (short)(d - 1); return d; }

    /// <summary>
    /// Family and stage are compared case-sensitively, and the first matching rule wins over later
    /// duplicates.
    /// </summary>
    private static int? Offset(IReadOnlyList<PedidoPlazoRegla> plazos, string familia, string etapa)
        => plazos.FirstOrDefault(p => p.Familia == familia && p.Etapa == etapa)?.DiasOf;

    private static void Sumar(Dictionary<short, int> dest, short dia, int cant)
        => dest[dia] = dest.GetValueOrDefault(dia) + cant;

    /// <summary>Suma cant en dest[calidad][dia], creando el subdiccionario de la calidad si falta.</summary>
    private static void SumarCalidad(Dictionary<int, Dictionary<short, decimal>> dest, int calidad, short dia, decimal cant)
    {
        // Creates the per-day dictionary the first time a quality shows up.
        if (!dest.TryGetValue(calidad, out var porDia)) { porDia = new Dictionary<short, decimal>(); dest[calidad] = porDia; }
        porDia[dia] = porDia.GetValueOrDefault(dia) + cant;
    }
}
