/*
 * Tests the plant programme. It covers stepping over working days 1 to 5 with wrap-around,
 * snapping the slaughter day to an allowed one, and building day-by-day tasks from order lines.
 */
using QuataTia.Calculators.Faenas;

namespace Sabio.Tests.QuataTia;

public class PedidoPlantaCalculatorTests
{
    [Fact]
    public void Dias_habiles_dan_la_vuelta_y_el_dia_de_faena_se_ancla_al_mas_proximo()
    {
        // Four plus two working days wraps to 1 (4, 5, 1), and 1 minus two goes back to 4.
        Assert.Equal((short)1, PedidoPlantaCalculator.Avanzar(4, 2));
        Assert.Equal((short)4, PedidoPlantaCalculator.Retroceder(1, 2));
        Assert.Equal((short)3, PedidoPlantaCalculator.Avanzar(3, 0));
        // Day 3 is as far from 2 as from 4, and 2 is chosen even though 4 is listed first. An
        // exact match is kept, and no usable day gives null.
        Assert.Equal((short?)2, PedidoPlantaCalculator.AjustarDiaFaena(3, new short[] { 4, 2 }));
        Assert.Equal((short?)4, PedidoPlantaCalculator.AjustarDiaFaena(4, new short[] { 2, 4 }));
        Assert.Null(PedidoPlantaCalculator.AjustarDiaFaena(6, new short[] { 2 }));
        Assert.Null(PedidoPlantaCalculator.AjustarDiaFaena(3, new short[] { 6, 7 }));
        // The detail is trimmed and placed in brackets; null leaves the bare text.
        Assert.Equal("Mandar a desposte (Lomo)", PedidoPlantaCalculator.TextoDesposte(" Lomo "));
        Assert.Equal("Mandar a desposte", PedidoPlantaCalculator.TextoDesposte(null));
    }

    [Fact]
    public void CalcularPrograma_arma_cuarteo_y_formas_con_los_plazos_por_defecto()
    {
        var lineas = new[]
        {
            new PedidoPlantaLinea { DiaFaena = 4, Familia = "D", Nombre = "Pierna", Medias = 6, Forma = 3 },
            new PedidoPlantaLinea { DiaFaena = 4, Familia = "m", Nombre = "Media", Medias = 4, Calidad = 2, Forma = 10 },
            new PedidoPlantaLinea { DiaFaena = 4, Familia = "C", Nombre = "Cola", Medias = 2, Calidad = 1, Forma = 11 },
            new PedidoPlantaLinea { DiaFaena = 6, Familia = "D", Medias = 9, Forma = 3 },
        };
        // Only faena day 4 is allowed, and the day-6 line adds nothing to the expected results.
        var p = PedidoPlantaCalculator.CalcularPrograma(lineas, [], new short[] { 4 });
        Assert.Equal((6m, 4m), (p.FaenaPorCalidad[1][4], p.FaenaPorCalidad[2][4]));
        Assert.Equal(2, p.FaenaPorCalidad.Count);
        // Tasks fall one working day after the faena (day 5), except Pierna, which falls two days
        // later (day 1). The cuarteo quantity 8 equals the Pierna and Cola medias together, and
        // form tasks read as number · name.
        Assert.Equal(new[]
        {
            ("Mandar a cuartear", (short)5, 8m),
            ("10 · Media", (short)5, 4m),
            ("11 · Cola", (short)5, 2m),
            ("3 · Pierna", (short)1, 6m),
        }, p.Tareas.Select(t => (t.Tarea, t.DiaTrabajo, t.Cantidad)));
    }
}
