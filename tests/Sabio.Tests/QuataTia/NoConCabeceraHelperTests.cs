/*
 * Covers the due-date and default-carrier rules of NoConCabeceraHelper from a fixed start date.
 */
using QuataTia.Calculators;

namespace Sabio.Tests.QuataTia;

public class NoConCabeceraHelperTests
{
    private static readonly DateTime Fecha = new(2026, 3, 10);

    [Fact]
    public void Vencimiento_suma_los_dias_de_la_cuenta_o_del_comprobante()
    {
        // The days are added only when the flag is true and the third argument is 0. A false flag
        // or a nonzero value gives null.
        Assert.Equal(new DateTime(2026, 4, 9), NoConCabeceraHelper.CalcularFecVencPorFechaInicial(Fecha, true, 0, 30));
        Assert.Null(NoConCabeceraHelper.CalcularFecVencPorFechaInicial(Fecha, false, 0, 30));
        Assert.Null(NoConCabeceraHelper.CalcularFecVencPorFechaInicial(Fecha, true, 1, 30));
        // The account selector picks which day count applies: 1 takes 15 and 2 takes 45 (10 March
        // + 45 = 24 April), while 0 gives null.
        Assert.Equal(new DateTime(2026, 3, 25), NoConCabeceraHelper.CalcularFecVencAlCambiarCuenta(Fecha, 1, 15, 45));
        Assert.Equal(new DateTime(2026, 4, 24), NoConCabeceraHelper.CalcularFecVencAlCambiarCuenta(Fecha, 2, 15, 45));
        Assert.Null(NoConCabeceraHelper.CalcularFecVencAlCambiarCuenta(Fecha, 0, 15, 45));
    }

    [Theory]
    [InlineData(1, 7)]
    [InlineData(2, 9)]
    [InlineData(3, 0)]
    public void Transporte_por_defecto_sale_del_campo_elegido_de_la_cuenta(short campo, int esperado)
    {
        // Field 1 returns the first value, 2 returns the second, and any other field returns 0.
        Assert.Equal(esperado, NoConCabeceraHelper.ObtenerTransportePorDefectoDesdeCuenta(campo, 7, 9));
    }
}
