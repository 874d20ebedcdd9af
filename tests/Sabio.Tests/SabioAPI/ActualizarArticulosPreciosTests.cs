using System.Reflection;
using QuataTia.DTOs.Articulos.ActualizarArticulos;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Article price calculation (ActualizarArticulosService, the articles' mass update): the list price is the
// cost less its bonus, plus the profit; changing one of cost, bonus, profit or price recalculates the one the
// user chose, and a calculation with no possible result stops the whole batch with a message.
public class ActualizarArticulosPreciosTests
{
    private static readonly MethodInfo AplicarValores = typeof(ActualizarArticulosService)
        .GetMethod("AplicarValores", BindingFlags.NonPublic | BindingFlags.Static)!;

    private static string? Aplicar(ArticulosModel art, ActualizarArticulosCambiosDTO cambios)
        => (string?)AplicarValores.Invoke(null, [art, cambios]);

    [Fact]
    public void LaBonificacionRecalculaElPrecioDeListaDesdeElCostoBonificadoYLaUtilidad()
    {
        var art = new ArticulosModel { Codigo = "A1", Cosrep = 100m, Prelis = 150m, Poruti = 50m, Bonifi = 0m };

        var error = Aplicar(art, new ActualizarArticulosCambiosDTO { TipoValor = 2, Bonificacion = 10m });

        Assert.Null(error);
        Assert.Equal(10m, art.Bonifi);
        // (100 - 10%) * (1 + 50%) = 135
        Assert.Equal(135m, art.Prelis);
        Assert.Equal(100m, art.Cosrep);
    }

    [Fact]
    public void SubirElCostoRecalculaLaUtilidadSobreElCostoBonificado()
    {
        var art = new ArticulosModel { Codigo = "A2", Cosrep = 100m, Prelis = 132m, Poruti = 0m, Bonifi = 20m };

        var error = Aplicar(art, new ActualizarArticulosCambiosDTO { TipoValor = 1, PorcentajeCosto = 10m, CostoRecalculaUtilidad = true });

        Assert.Null(error);
        // cost 100 + 10% = 110; bonused 88; profit 100 / 88 * (132 - 88) = 50%; the price stays.
        Assert.Equal(110m, art.Cosrep);
        Assert.Equal(50m, Math.Round(art.Poruti!.Value, 6));
        Assert.Equal(132m, art.Prelis);
    }

    [Fact]
    public void ConUtilidadEnMenosCienNoHayCostoYNoSeTocaElArticulo()
    {
        var art = new ArticulosModel { Codigo = "A3", Cosrep = 100m, Prelis = 150m, Poruti = 50m, Bonifi = 0m };

        var error = Aplicar(art, new ActualizarArticulosCambiosDTO { TipoValor = 3, Utilidad = -100m, UtilidadRecalculaCosto = true });

        Assert.NotNull(error);
        Assert.Contains("A3", error);
        Assert.Equal(100m, art.Cosrep);
        Assert.Equal(50m, Math.Round(art.Poruti!.Value, 6));
    }

    [Fact]
    public void BajarElPrecioDeListaRecalculaElCostoConLaUtilidad()
    {
        var art = new ArticulosModel { Codigo = "A4", Cosrep = 100m, Prelis = 200m, Poruti = 100m, Bonifi = 0m };

        var error = Aplicar(art, new ActualizarArticulosCambiosDTO { TipoValor = 4, PorcentajePrecio = -10m, PrecioRecalculaCosto = true });

        Assert.Null(error);
        // price 200 - 10% = 180; cost 180 / (1 + 100%) = 90.
        Assert.Equal(180m, art.Prelis);
        Assert.Equal(90m, art.Cosrep);
    }
}
