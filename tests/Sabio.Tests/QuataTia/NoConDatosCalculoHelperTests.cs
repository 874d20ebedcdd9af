/*
 * Tests the general-discount and margin figures of NoConDatosCalculoHelper, reusing the Linea
 * builder.
 */
using QuataTia.Calculators;
using static Sabio.Tests.QuataTia.NoConCalculoMotorTests;

namespace Sabio.Tests.QuataTia;

public class NoConDatosCalculoHelperTests
{
    [Theory]
    [InlineData(false, "10+5", 0, true, 14.5)]
    [InlineData(false, "10.5", 0, true, 10.5)]
    [InlineData(true, null, 30, true, 15)]
    [InlineData(true, null, 30, false, 12.5)]
    public void CalcularPorDtoGeneral_por_cadena_o_por_monto(bool porMonto, string? cadena, decimal monto, bool discrimina, decimal esperado)
    {
        // By amount, 30 is taken as a percentage of 200 (the three bases 100 + 50 + 50) when VAT
        // is discriminated, giving 15. Otherwise it is taken of the 240 total, giving 12.5.
        Assert.Equal(esperado, NoConDatosCalculoHelper.CalcularPorDtoGeneral(porMonto, cadena, monto, 100m, 50m, 50m, 240m, discrimina));
    }

    [Fact]
    public void Rentabilidad_y_sobre_facturacion()
    {
        var venta = Linea("A", 120m, 21m, 1m);
        venta.Articulo.MontoNeto = 120m;
        venta.Articulo.CostoReposicion = 100m;
        var regalo = Linea("R", 0m, 21m, 1m);
        regalo.Articulo.CostoReposicion = 50m;
        // The zero-price gift's cost is left out: (120 − 100) / 100 = 20%. A 10% general discount
        // lowers the net to 108 and the margin to 8.
        Assert.Equal(20m, NoConDatosCalculoHelper.CalcularRentabilidadGlobal(new[] { venta, regalo }, 0m));
        Assert.Equal(8m, NoConDatosCalculoHelper.CalcularRentabilidadGlobal(new[] { venta, regalo }, 10m));

        var sobre = Linea("SOBRE", 0m, 0m, 2m);
        sobre.Articulo.CostoReposicion = 100m;
        var otra = Linea("X", 0m, 0m, 1m);
        otra.Articulo.CostoReposicion = 999m;
        // Only the line matching the code counts, compared trimmed and ignoring case: 2 × 100 =
        // 200, 10% of it is 20, leaving 180.
        Assert.Equal((200m, 20m, 180m), NoConDatosCalculoHelper.CalcularSobreFacturacion(new[] { sobre, otra }, " sobre ", 10m));
    }
}
