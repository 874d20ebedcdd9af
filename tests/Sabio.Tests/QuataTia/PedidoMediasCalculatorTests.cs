/*
 * Tests how PedidoMediasCalculator converts an order into half-carcass counts. A whole Media
 * counts 1, and a cut with PartMedia counts that percentage of one. Counts are grouped by delivery
 * day and by slaughter day. The checks raise errors for a quota or a mandatory multiple, and
 * warnings for thin use of a cut.
 */
using QuataTia.Calculators.Faenas;

namespace Sabio.Tests.QuataTia;

public class PedidoMediasCalculatorTests
{
    /// <summary>
    /// These properties build a new instance on each read, so a test may change one copy without
    /// affecting the others.
    /// </summary>
    private static PedidoFormaRegla Media => new() { Id = 10, Nombre = "Media", Familia = "M" };
    private static PedidoFormaRegla Pierna => new() { Id = 3, Nombre = "Pierna", Familia = "D", PartMedia = 25 };

    private static PedidoCantidadDia L(short faena, short entrega, int forma, int cant) =>
        new() { DiaFaena = faena, DiaSemana = entrega, Forma = forma, Cantidad = cant };

    /// <summary>
    /// Media 4 plus Pierna 4 on faena day 1, and Pierna 6 on faena day 2.
    /// </summary>
    private static readonly PedidoCantidadDia[] Lineas = { L(1, 2, 10, 4), L(1, 2, 3, 4), L(2, 3, 3, 6) };

    [Fact]
    public void Calcular_cuenta_medias_por_parte_de_media_y_avisa_pierna_con_menos_de_tres()
    {
        var r = PedidoMediasCalculator.Calcular(Lineas, new[] { Media, Pierna }, [], 0, 0);
        // Four medias plus 10 piernas at 25% each gives 4 + 2.5 = 6.5. By delivery day, day 2 gets
        // 4 + 1 and day 3 gets 6 × 0.25.
        Assert.Equal(6.5m, r.TotalMedias);
        Assert.Equal((5m, 1.5m), (r.MediasPorDia[2], r.MediasPorDia[3]));
        Assert.Empty(r.Errores);
        // Faena day 2 totals 1.5 medias, below three, so using Pierna there raises a warning; day
        // 1 totals 5 and does not. Numbers use a comma decimal.
        Assert.StartsWith("Faena Martes: hay 1,5 medias y se usó Pierna.", Assert.Single(r.Advertencias));
        Assert.Equal(new[] { 3 }, r.FormasError);

        var porFaena = PedidoMediasCalculator.PorFaena(Lineas, new[] { Media, Pierna });
        // Of the 5 medias on faena day 1, the 1 from Pierna is counted as going to cuarteo.
        Assert.Equal((5m, 1m), (porFaena[0].Medias, porFaena[0].MediasCuarteo));
    }

    [Fact]
    public void Cupo_bloquea_y_multiplo_global_solo_avisa_si_todo_es_media_entera()
    {
        // A quota below the total is an error. A global multiple of 2 is also an error when cuts
        // are mixed in.
        Assert.Equal("El pedido suma 6,5 medias y el cupo es 6.", Assert.Single(PedidoMediasCalculator.Calcular(Lineas, new[] { Media, Pierna }, [], 0, 0, cupo: 6).Errores));
        Assert.Contains("múltiplo de 2", Assert.Single(PedidoMediasCalculator.Calcular(Lineas, new[] { Media, Pierna }, [], 0, 2).Errores));

        // With only whole medias, the same kind of check leaves no errors and exactly two
        // warnings.
        var soloMedias = PedidoMediasCalculator.Calcular(new[] { L(1, 2, 10, 3) }, new[] { Media }, [], 4, 2);
        Assert.Empty(soloMedias.Errores);
        Assert.Equal(2, soloMedias.Advertencias.Count);
    }

    [Fact]
    public void Multiplo_obligatorio_de_la_forma_es_error()
    {
        var pierna = Pierna;
        pierna.UsaMultiplo = true; pierna.Multiplo = 4; pierna.MultiploObligatorio = true;
        // Pierna totals 4 + 6 = 10, which is not a multiple of 4. The mandatory flag makes this an
        // error that flags form 3.
        var r = PedidoMediasCalculator.Calcular(Lineas, new[] { Media, pierna }, [], 0, 0);
        Assert.Equal("La cantidad de Pierna tiene que ser múltiplo de 4 (ahora 10).", Assert.Single(r.Errores));
        Assert.Equal(new[] { 3 }, r.FormasError);
    }

    [Fact]
    public void Calendario_y_textos()
    {
        // The five working days are rotated to start at the given day; 9 starts at 2.
        Assert.Equal(new short[] { 4, 5, 1, 2, 3 }, PedidoMediasCalculator.CalendarioDesde(4));
        Assert.Equal(new short[] { 2, 3, 4, 5, 1 }, PedidoMediasCalculator.CalendarioDesde(9));
        // Whole counts print without decimals, and fractions print with a comma.
        Assert.Equal(("12", "12,5"), (PedidoMediasCalculator.TextoMedias(12m), PedidoMediasCalculator.TextoMedias(12.5m)));
    }
}
