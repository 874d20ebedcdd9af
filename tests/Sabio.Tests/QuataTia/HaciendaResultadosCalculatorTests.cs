/*
 * Checks HaciendaResultadosCalculator on one fixed load: 5 head, 2000 kg live, and 1000 kg canal
 * at 3000 per kg plus 50,000 primary freight, traced through the gancho, cuarteo, desposte and
 * conclusions stages. Each stage's cost per kg feeds the next stage. The cuarteo total is spread
 * over its egress kg, and the desposte charges that cost on the kg it takes in. The IncluyeCare
 * flag decides whether the care cut goes to desposte or is sold at the gancho. A loaded
 * MermaDesposte replaces the parameter shrink.
 */
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Costeo;

namespace Sabio.Tests.QuataTia;

public class HaciendaResultadosCalculatorTests
{
    /// <summary>
    /// Builds a load whose four cut percentages add up to 100; only the care flag and the desposte
    /// shrink vary between tests.
    /// </summary>
    private static HaciendaCargaDetalleDTO Carga(string care = "N", decimal mermaDesposte = 0m) => new()
    {
        Cabezas = 5, KgVivo = 2000m, KgCanal = 1000m, PrecioGancho = 3000m, FletePrimario = 50_000m,
        MermaCuarteo = 4m, PctCare = 20m, PctCortito = 30m, PctPierna = 30m, PctCostillar = 20m,
        IncluyeCare = care, MermaDesposte = mermaDesposte,
    };

    private static readonly HaciendaResultadosParametrosDTO Parametros = new()
    {
        MoCuarteo = 10m, MoDesposte = 100m, FleteCba = 5m, FleteMza = 5m, Tc = 1m,
        TapaBlanca = 0m, TapaMarron = 0m, FondoCaja = 300m, Cinta10 = 0m, EtiquetaAuto = 0m, EtiquetaOppUsd = 0m,
        BolsasUsd = new(), MermaDesposteConCare = 0.5m, MermaDesposteSinCare = 0.25m, RecorteCajas = 0,
    };

    [Fact]
    public void Precio_y_kg_efectivos_con_dos_calidades()
    {
        var c = new HaciendaCargaDetalleDTO { KgCanal = 900m, PrecioGancho = 3000m, PrecioGancho2 = 2600m };
        Assert.Equal(3000m, HaciendaResultadosCalculator.PrecioGanchoEfectivo(c));
        Assert.Equal(900m, HaciendaResultadosCalculator.KgCanalEfectivo(c));
        c.DosCalidades = true;
        // With DosCalidades but no kg split, the price is the plain mean: (3000 + 2600) / 2 =
        // 2800.
        Assert.Equal(2800m, HaciendaResultadosCalculator.PrecioGanchoEfectivo(c));
        c.KgCalidad1 = 600m; c.KgMamiCordoba = 300m; c.KgMamiMendoza = 100m;
        // Once kg are given, the price is weighted: 600 kg at 3000 plus 300 + 100 kg at 2600 gives
        // 2,840,000 / 1000 = 2840, and the effective kg become that 1000.
        Assert.Equal(2840m, HaciendaResultadosCalculator.PrecioGanchoEfectivo(c));
        Assert.Equal(1000m, HaciendaResultadosCalculator.KgCanalEfectivo(c));
    }

    [Fact]
    public void Calcular_lleva_el_costo_del_gancho_por_cuarteo_y_desposte()
    {
        var r = HaciendaResultadosCalculator.Calcular(Carga(), Parametros);
        Assert.Equal((10, 0.5m, 100m), (r.Faena.Medias, r.Faena.Rendimiento, r.Faena.KgPromedioMedia));
        // TotalGancho is 1000 kg × 3000 plus 50,000 freight, and 3,050,000 / 1000 = 3050; adding
        // FleteCba 5 per kg gives the gondola cost 3055, and 5 × 1000 kg gives the 5000 delivery
        // freight.
        Assert.Equal((3_050_000m, 3050m, 5000m, 3055m), (r.Faena.TotalGancho, r.Faena.CostoKgGancho, r.Faena.FleteEntregaFaena, r.Faena.CostoKgGondola));
        Assert.Equal((960m, 40m, 0.04m, 1m), (r.Cuarteo.KgEgreso, r.Cuarteo.MermaKg, r.Cuarteo.MermaPct, r.Cuarteo.SumaPct));
        // KgEgreso 960 is the canal less the 4% merma; each cut is its percentage of 960 (care 20%
        // = 192). MoTotal, 10 × 1000 kg, is added to the gancho total.
        Assert.Equal((192m, 288m, 10_000m, 3_060_000m), (r.Cuarteo.KgCare, r.Cuarteo.KgPierna, r.Cuarteo.MoTotal, r.Cuarteo.Total));
        // KgPost spreads the cuarteo total over the egress kg: 3,060,000 / 960 = 3187.5.
        Assert.Equal((3187.5m, 3192.5m), (r.Cuarteo.KgPost, r.Cuarteo.KgGondola));
        // Without care the desposte takes cortito and pierna, 288 + 288 = 576, and keeps 75% after
        // the 0.25 sin-care shrink.
        Assert.Equal((576m, 0.25m, 432m), (r.Desposte.KgIngreso, r.Desposte.MermaPct, r.Desposte.KgNobles));
        // ProrrateoCuarteo is 576 × 3187.5; MoDesposte is charged on noble kg, 100 × 432, and the
        // total adds the supplies.
        Assert.Equal((1_836_000m, 43_200m, 8100m, 1_887_300m), (r.Desposte.ProrrateoCuarteo, r.Desposte.MoTotal, r.Desposte.Insumos.Total, r.Desposte.Total));
        // The gondola cost is 1,887,300 / 432 = 4368.75 plus the 5 freight per kg; FleteEntrega is
        // 5 × 432.
        Assert.Equal((2160m, 4373.75m), (r.Desposte.FleteEntrega, r.Desposte.KgGondola));
        Assert.Equal((3, 100m), (r.Desposte.Insumos.Filas[0].Cajas, r.Desposte.Insumos.Filas[0].PorMedia));
        // Sold at the gancho are care 192 plus costillar 192; the weighted total adds the 432
        // noble kg.
        Assert.Equal((384m, 816m), (r.Conclusiones.KgGanchoMix, r.Conclusiones.KgPonderadoTotal));
    }

    [Fact]
    public void Con_care_en_el_desposte_el_care_no_se_vende_tambien_al_gancho()
    {
        // With care in desposte only costillar 192 remains at the gancho, and 192 + 384 nobles =
        // 576.
        var c = HaciendaResultadosCalculator.Calcular(Carga("S"), Parametros).Conclusiones;
        Assert.Equal((192m, 576m), (c.KgGanchoMix, c.KgPonderadoTotal));
    }

    [Fact]
    public void Desposte_con_care_o_con_merma_cargada()
    {
        var conCare = HaciendaResultadosCalculator.Calcular(Carga("S"), Parametros).Desposte;
        // Care joins the ingress, 192 + 576 = 768, and the con-care shrink 0.5 leaves 384.
        // Supplies scale with ingress: 10,800 / 768 = 8100 / 576.
        Assert.Equal((768m, 384m, 10_800m), (conCare.KgIngreso, conCare.KgNobles, conCare.Insumos.Total));
        // A loaded merma of 30 overrides the parameter shrink: 576 × 0.7 = 403.2.
        Assert.Equal(403.2m, HaciendaResultadosCalculator.Calcular(Carga("N", 30m), Parametros).Desposte.KgNobles);
    }
}
