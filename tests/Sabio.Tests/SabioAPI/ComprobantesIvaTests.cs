using SabioAPI.Services.Comprobantes;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Lectura de una venta grabada (LecturaVentaGrabadaHelper.Armar): los totales del comprobante (netos, no
// gravado, IVA 1 y 2, impuesto interno) deciden si el precio de los renglones se grabó con IVA y cómo se
// lee el impuesto interno de cada renglón.
public class ComprobantesIvaTests
{
    private static MovcontablesModel Cabecera(decimal neto, decimal iva, decimal impint = 0, decimal pordes = 0)
        => new() { Neto1 = neto, Iva1 = iva, Neto2 = 0, Iva2 = 0, Nograb = 0, Impint = impint, Pordes = pordes };

    private static DetmovcontablesModel Renglon(short reglon, decimal cantid, decimal preuni, decimal iva = 21,
        decimal descue = 0, decimal impint = 0, decimal cosrep = 0)
        => new() { Reglon = reglon, Cantid = cantid, Preuni = preuni, Iva = iva, Descue = descue, Impint = impint, Cosrep = cosrep };

    [Fact]
    public void Renglones_que_suman_el_total_con_iva_se_leen_con_iva_incluido()
    {
        var lectura = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21), [Renglon(1, 2, 60.5m)], discriminaIva: false);

        Assert.True(lectura.PrecioConIvaGrabado);
        Assert.False(lectura.SumarIva);
    }

    [Fact]
    public void Renglones_que_suman_el_neto_piden_sumar_el_iva()
    {
        var lectura = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21), [Renglon(1, 2, 50m)], discriminaIva: false);

        Assert.False(lectura.PrecioConIvaGrabado);
        Assert.True(lectura.SumarIva);
    }

    [Fact]
    public void Los_descuentos_del_renglon_y_del_comprobante_se_aplican_antes_de_comparar()
    {
        // 123.4568 con 10 % de descuento del renglón y 10 % del comprobante da 100: el neto, no 121.
        var lectura = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21, pordes: 10),
            [Renglon(1, 1, 123.4568m, descue: 10)], discriminaIva: false);

        Assert.False(lectura.PrecioConIvaGrabado);
        Assert.True(lectura.SumarIva);
    }

    [Fact]
    public void Si_la_operacion_discrimina_iva_el_precio_se_muestra_como_esta()
    {
        var lectura = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21), [Renglon(1, 2, 60.5m)], discriminaIva: true);

        Assert.False(lectura.PrecioConIvaGrabado);
        Assert.False(lectura.SumarIva);
    }

    [Fact]
    public void Impuesto_interno_como_porcentaje_del_costo_de_reposicion()
    {
        // 12.5 % de un costo de 40 = 5 por unidad; 2 unidades = 10, el total del comprobante.
        var lectura = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21, impint: 10),
            [Renglon(3, 2, 50m, impint: 12.5m, cosrep: 40m)], discriminaIva: true);

        Assert.True(lectura.ImpintEsPorcentaje);
        Assert.Equal(5m, lectura.ImpintUnitario[3]);
    }

    [Fact]
    public void Impuesto_interno_como_monto_por_unidad_y_reparto_en_proporcion()
    {
        // 5 por unidad × 2 = 10: monto por unidad.
        var porUnidad = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21, impint: 10),
            [Renglon(1, 2, 50m, impint: 5m)], discriminaIva: true);
        Assert.False(porUnidad.ImpintEsPorcentaje);
        Assert.Equal(5m, porUnidad.ImpintUnitario[1]);

        // Ninguna lectura da 30: se reparte en proporción a cantidad × impuesto (1×4 y 1×6 → 12 y 18).
        var repartido = LecturaVentaGrabadaHelper.Armar(Cabecera(100, 21, impint: 30),
            [Renglon(1, 1, 50m, impint: 4m), Renglon(2, 1, 50m, impint: 6m)], discriminaIva: true);
        Assert.Equal(12m, repartido.ImpintUnitario[1]);
        Assert.Equal(18m, repartido.ImpintUnitario[2]);
    }

    [Fact]
    public void Impuesto_interno_como_porcentaje_del_precio_grabado_con_iva_incluido()
    {
        // Precios de 60.5 y 121 con IVA incluido y 10 % de impuesto interno: 6.05 + 12.1 = 18.15, el total.
        var lectura = LecturaVentaGrabadaHelper.Armar(Cabecera(168.15m, 31.5m, impint: 18.15m),
            [Renglon(1, 1, 60.5m, impint: 10m), Renglon(2, 1, 121m, impint: 10m)], discriminaIva: false);

        Assert.True(lectura.PrecioConIvaGrabado);
        Assert.True(lectura.ImpintEsPorcentaje);
        Assert.Equal(12.1m, lectura.ImpintUnitario[2]);
    }
}
