/*
 * Exercises NoConCalculoMotor on three fronts: chained discount strings, per-line subtotals under
 * the three price modes, and document totals split by VAT rate. Other test classes reuse the Linea
 * builder through using static.
 */
using QuataTia.Calculators;
using QuataTia.DTOs.ComprobantesNoCon;

namespace Sabio.Tests.QuataTia;

public class NoConCalculoMotorTests
{
    /// <summary>
    /// Builds a cart line whose article carries price, VAT percent and line discount; every other
    /// field stays at its default.
    /// </summary>
    internal static LineaCarritoConArticuloDTO Linea(string cod, decimal precio, decimal iva, decimal cant, decimal dto = 0m) =>
        new() { Articulo = new() { CodigoArticulo = cod, PrecioUnitario = precio, PorcentajeIVA = iva, Descuento = dto }, Cantidad = cant };

    /// <summary>
    /// Discounts compound instead of adding: 100 × 0.90 × 0.95 = 85.5, so 10+5 gives 14.5, and a
    /// further 3% gives 17.065. A comma is read as the decimal point, parsing stops at an invalid
    /// term, and an empty string gives 0.
    /// </summary>
    [Theory]
    [InlineData("10+5", 14.5)]
    [InlineData("10+5+3", 17.065)]
    [InlineData("12,5", 12.5)]
    [InlineData("10+x+5", 10)]
    [InlineData("", 0)]
    public void ParseStringDescuentos_encadena_los_descuentos(string texto, decimal esperado)
    {
        Assert.Equal(esperado, NoConCalculoMotor.ParseStringDescuentos(texto));
    }

    [Fact]
    public void CalcSubTot_aplica_descuento_e_iva_segun_discrimine()
    {
        var l = Linea("A", 100m, 21m, 2m, 10m);
        // With default options VAT is discriminated. The 10% discount leaves a net of 90, VAT is
        // 21% of that net (18.9), and the subtotal 90 × 2 excludes VAT. PrecioFinal is the list
        // price with VAT.
        NoConCalculoMotor.CalcSubTot(l, new NoConCalculoOptions());
        Assert.Equal(121m, l.Articulo.PrecioFinal);
        Assert.Equal(20m, l.Articulo.MontoDtoLinea);
        Assert.Equal(90m, l.Articulo.MontoNeto);
        Assert.Equal(18.9m, l.Articulo.ImpIvaUnitario);
        Assert.Equal(108.9m, l.Articulo.TotIvaUnitario);
        Assert.Equal(180m, l.Subtotal);

        var final = Linea("A", 0m, 21m, 1m);
        final.Articulo.PrecioFinal = 121m;
        // With MuestraPrecioFinal the net price is worked back from the final one, 121 / 1.21 =
        // 100, and the subtotal keeps the VAT.
        NoConCalculoMotor.CalcSubTot(final, new NoConCalculoOptions { MuestraPrecioFinal = true });
        Assert.Equal(100m, final.Articulo.PrecioUnitario);
        Assert.Equal(121m, final.Subtotal);

        var sinDiscriminar = Linea("A", 121m, 21m, 1m);
        // Without discrimination the price is taken as VAT-included, so the net is 100 and the
        // subtotal stays at 121.
        NoConCalculoMotor.CalcSubTot(sinDiscriminar, new NoConCalculoOptions { DiscriminaIVA = false });
        Assert.Equal(100m, sinDiscriminar.Articulo.MontoNeto);
        Assert.Equal(121m, sinDiscriminar.Subtotal);
    }

    [Fact]
    public void CalcTot_separa_alicuotas_exento_y_descuento_general()
    {
        var lineas = new[] { Linea("EX", 50m, 0m, 1m), Linea("A", 100m, 21m, 2m), Linea("B", 200m, 10.5m, 1m), Linea("", 10m, 21m, 5m) };
        // The general 10% discount cuts each base: 200 becomes 180 at both rates and the exempt 50
        // becomes 45. Alicu1 holds 10.5 even though the 21% line comes first. The line with an
        // empty code is left out of every total and count. The total is 180 + 18.9 + 180 + 37.8 +
        // 45 = 461.7.
        var t = NoConCalculoMotor.CalcTot(lineas, new NoConCalculoOptions { DescuentoGeneralPorcentaje = 10m });
        Assert.Equal(10.5m, t.Alicu1);
        Assert.Equal(180m, t.Neto1);
        Assert.Equal(18.9m, t.Iva1);
        Assert.Equal(21m, t.Alicu2);
        Assert.Equal(180m, t.Neto2);
        Assert.Equal(37.8m, t.Iva2);
        Assert.Equal(45m, t.Nograb);
        Assert.Equal(45m, t.Descue);
        Assert.Equal(461.7m, t.Total);
        Assert.Equal(3, t.CantidadLineas);
        Assert.Equal(4m, t.CantidadArticulos);
    }
}
