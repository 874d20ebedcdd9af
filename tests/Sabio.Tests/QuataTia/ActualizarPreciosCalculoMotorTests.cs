/*
 * Traces by numbers how the price-update engine turns cost, chained bonifications, profit and VAT
 * into list price and total, and how it solves backwards when the list price or total is edited.
 * It also checks splitting and joining of operation strings such as "10+5+3", the bulk increase,
 * and the panel totals. Recalcular changes the item in place and marks it as modified.
 */
using QuataTia.Calculators;
using QuataTia.DTOs.Articulos.ActualizarPrecios;

namespace Sabio.Tests.QuataTia;

public class ActualizarPreciosCalculoMotorTests
{
    [Fact]
    public void Separar_y_combinar_operaciones_compuestas()
    {
        // The split happens at the last '+', so "10+5+3" gives "10+5" and "3". A dot becomes a
        // comma, and a trailing '+' leaves the second part null.
        Assert.Equal(("10+5", "3"), ActualizarPreciosCalculoMotor.SepararOperacionCompuesta("10+5+3"));
        Assert.Equal(("10,5", (string?)null), ActualizarPreciosCalculoMotor.SepararOperacionCompuesta("10.5"));
        Assert.Equal(("10", (string?)null), ActualizarPreciosCalculoMotor.SepararOperacionCompuesta("10+"));
        Assert.Equal("10+5+3", ActualizarPreciosCalculoMotor.CombinarOperacion("10+5", "3"));
        // A blank first part gives just the second one, with no leading '+'.
        Assert.Equal("3", ActualizarPreciosCalculoMotor.CombinarOperacion(" ", "3"));
    }

    [Fact]
    public void Recalcular_desde_el_costo_encadena_bonificaciones_y_utilidad()
    {
        var item = new ArticuloPrecioItemDTO { Cosrep = 100m, Strbon = "10+5", Struti = "20", Iva = 21m };
        ActualizarPreciosCalculoMotor.Recalcular(item, null, new ActualizarPreciosCalculoOptions());
        // Bonifications chain: 0.90 × 0.95 = 0.855, so Bonifi is 14.5. Prelis is 100 × 0.855 ×
        // 1.20 = 102.6, VAT is 21% of that, 21.546, and Total is 124.146.
        Assert.Equal(14.5m, item.Bonifi);
        Assert.Equal(20m, item.Poruti);
        Assert.Equal(102.6m, item.Prelis);
        Assert.Equal(21.546m, item.Valiva);
        Assert.Equal(124.146m, item.Total);
        Assert.Equal(1, item.Modifi);
    }

    [Fact]
    public void Recalcular_con_precio_editado_despeja_el_costo()
    {
        var item = new ArticuloPrecioItemDTO { Cosrep = 100m, Strbon = "10", Struti = "20", Iva = 21m, Prelis = 132m };
        ActualizarPreciosCalculoMotor.Recalcular(item, "Prelis", new ActualizarPreciosCalculoOptions());
        // The cost is solved as 132 / (0.90 × 1.20) = 122.2222…, kept to 4 decimals, and Prelis
        // stays as edited.
        Assert.Equal(122.2222m, item.Cosrep);
        Assert.Equal(132m, item.Prelis);
        Assert.Equal(27.72m, item.Valiva);
        Assert.Equal(159.72m, item.Total);
    }

    [Fact]
    public void Recalcular_con_total_editado_respeta_la_bonificacion_y_guarda_la_utilidad()
    {
        var item = new ArticuloPrecioItemDTO { Cosrep = 100m, Strbon = "10", Struti = "20", Iva = 21m, Total = 145.2m };
        ActualizarPreciosCalculoMotor.Recalcular(item, "Total", new ActualizarPreciosCalculoOptions());
        // The edited Total 145.2 / 1.21 gives Prelis 120. The bonification of 10 is kept, so the
        // cost after it is 90 and the profit is 120 / 90 − 1. It is stored as 33.33 in Poruti and
        // as "33,3333" in Struti.
        Assert.Equal((120m, 10m, 33.33m, "33,3333"), (item.Prelis, item.Bonifi, item.Poruti, item.Struti));
    }

    [Fact]
    public void Modo_bloqueo_deriva_precio_del_total_y_aumenta_solo_las_filas_libres()
    {
        var item = new ArticuloPrecioItemDTO { Iva = 21m, Total = 121m };
        // In lock mode the price is derived from the total alone: 121 / 1.21 = 100, leaving 21 of
        // VAT.
        ActualizarPreciosCalculoMotor.Recalcular(item, "Total", new ActualizarPreciosCalculoOptions { BloqueoArticulos = true });
        Assert.Equal((100m, 21m, 121m), (item.Prelis, item.Valiva, item.Total));

        var libre = new ArticuloPrecioItemDTO { Prelis = 100m, Iva = 21m };
        var editada = new ArticuloPrecioItemDTO { Prelis = 100m, Iva = 21m, Modifi = 1 };
        var bloqueada = new ArticuloPrecioItemDTO { Prelis = 100m, Iva = 21m, Bloqueado = true };
        // Only the row that is neither already modified nor blocked rises 10%, to 110 + 23.1 of
        // VAT = 133.1, and it is marked Modifi 1.
        ActualizarPreciosCalculoMotor.AplicarAumentoMasivo(new[] { libre, editada, bloqueada }, 10m, false, false, true);
        Assert.Equal((110m, 23.1m, 133.1m, 1), (libre.Prelis, libre.Valiva, libre.Total, libre.Modifi));
        Assert.Equal(100m, editada.Prelis);
        Assert.Equal(100m, bloqueada.Prelis);
    }

    [Fact]
    public void CalcularTotalesPanel_da_la_diferencia_en_porcentaje()
    {
        var t = ActualizarPreciosCalculoMotor.CalcularTotalesPanel(new[] { new ArticuloPrecioItemDTO { Total = 100m }, new ArticuloPrecioItemDTO { Total = 50m } }, 120m);
        // The totals add up to 150; the percentage is measured against the value passed in: (150 −
        // 120) / 120 = 25%.
        Assert.Equal((2, 150m, 25m), (t.Cantidad, t.ValorRestante, t.DiferenciaPorcentaje));
    }
}
