/*
 * Checks how a voucher's applications add up to Dedtot. Lines with the voucher's own sign are
 * subtracted and the others added, with the signs trimmed, and surcharge minus discount is added
 * last. It also checks when the applications count as cancelling each other.
 */
using QuataTia.DTOs.CobrosPagos;
using QuataTia.Tools;

namespace Sabio.Tests.QuataTia;

public class ComprobanteAplicacionesCalcTests
{
    [Fact]
    public void Calcular_resta_las_del_mismo_signo_suma_las_otras_y_agrega_recargo_menos_descuento()
    {
        var lineas = new[] { (100m, "+", 100m), (30m, " - ", 30m), (50m, "+", 0m) };
        // −100 − 0 for the "+" lines and +30 for " - " give −70; adding 5 − 2 gives −67.
        Assert.Equal(new ComprobanteAplicacionesCalc.Resultado(-67m, true, false), ComprobanteAplicacionesCalc.Calcular("+", lineas, 5m, 2m));
        // Applying to a specific account leaves the surcharge and discount out, so only −70
        // remains.
        Assert.Equal(-70m, ComprobanteAplicacionesCalc.Calcular("+", lineas, 5m, 2m, aplicaACuentaEspecifica: "X").Dedtot);
        // Even with a null sign the sum comes out as −70, the same as for "+".
        Assert.Equal(-70m, ComprobanteAplicacionesCalc.SumarAplicacionesConSigno(null!, lineas));
    }

    [Fact]
    public void Hay_cancelacion_cuando_las_aplicaciones_se_anulan_en_cobros_o_pagos()
    {
        var lineas = new[] { (100m, "-", 100m), (100m, "+", 100m) };
        // The −100 and +100 cancel to zero, which counts as cancellation only for collections or
        // payments and never for an empty list.
        Assert.True(ComprobanteAplicacionesCalc.Calcular("-", lineas).HayCancelacion);
        Assert.False(ComprobanteAplicacionesCalc.Calcular("-", lineas, esCobrosOPagos: false).HayCancelacion);
        Assert.False(ComprobanteAplicacionesCalc.Calcular("-", Array.Empty<(decimal, string, decimal)>()).HayCancelacion);
        var grabadas = new[] { new AplicacionLineaDTO { Aplica = 40m, Signo = "+" } };
        Assert.Equal(-40m, ComprobanteAplicacionesCalc.CalcularDesdeLineasGrabacion("+", grabadas).Dedtot);
    }
}
