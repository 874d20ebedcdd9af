/*
 * Tests TurnBudget limits on iterations and weighted tokens, and the stop on repeated tool calls.
 */
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Providers;

namespace Sabio.Tests.RalbeTia;

public class TurnBudgetTests
{
    /// <summary>
    /// Builds a budget with wide default limits, so each test trips only the limit it targets;
    /// warnings start at half of a limit.
    /// </summary>
    private static TurnBudget Presupuesto(int vueltas = 100, int tokens = 1_000_000, double pesoDelCache = 1d) =>
        new(new TurnBudgetOptions
        {
            MaxIterations = vueltas,
            MaxTokens = tokens,
            MaxWallClockSeconds = 3600,
            TopeDuroSegundos = 0,
            TopeDuroFactor = 1,
            WarnAtFraction = 0.5
        }, pesoDelCache);

    [Fact]
    public void Evaluate_avisa_a_mitad_de_las_vueltas_y_corta_al_tope()
    {
        // With 4 iterations the warning starts at the second and exhaustion at the fourth. The out
        // value names the limit reached.
        var presupuesto = Presupuesto(vueltas: 4);
        presupuesto.CountIteration();
        Assert.Equal(BudgetState.Normal, presupuesto.Evaluate(out _));
        presupuesto.CountIteration();
        Assert.Equal(BudgetState.Warning, presupuesto.Evaluate(out var aviso));
        Assert.Equal("iteraciones", aviso);
        presupuesto.CountIteration();
        presupuesto.CountIteration();
        Assert.Equal(BudgetState.Exhausted, presupuesto.Evaluate(out var limite));
        Assert.Equal("iteraciones", limite);
    }

    [Fact]
    public void Los_tokens_leidos_de_cache_cuentan_con_su_peso()
    {
        // 10.000 de entrada (8.000 de caché) y 500 de salida con peso 0,1: 2.000 + 500 + 800 = 3.300.
        var justo = Presupuesto(tokens: 3_300, pesoDelCache: 0.1);
        justo.AddUsage(new ModelUsage(10_000, 500, CachedInputTokens: 8_000));
        Assert.Equal(BudgetState.Exhausted, justo.Evaluate(out var limite));
        Assert.Equal("tokens", limite);

        // The 3300 weighted tokens stay under half of 7000, so not even a warning is raised.
        var holgado = Presupuesto(tokens: 7_000, pesoDelCache: 0.1);
        holgado.AddUsage(new ModelUsage(10_000, 500, CachedInputTokens: 8_000));
        Assert.Equal(BudgetState.Normal, holgado.Evaluate(out _));
    }

    [Fact]
    public void Revisar_corta_el_turno_que_repite_la_misma_llamada()
    {
        var presupuesto = Presupuesto();
        // Four identical successful calls do not cut the turn.
        for (int i = 0; i < 4; i++)
            presupuesto.RegistrarLlamada("consultar", "{\"id\": 1}", error: false);
        Assert.False(presupuesto.Revisar().Cortar);
        // The fifth call cuts the turn even though its argument text differs only in whitespace,
        // so calls are matched on more than the raw string.
        presupuesto.RegistrarLlamada("consultar", "{\"id\":1}", error: false);
        Assert.True(presupuesto.Revisar().Cortar);
    }
}
