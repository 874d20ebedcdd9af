using SabioAPI.Services.Tiendanube;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Tiendanube: lo que los pedidos de la tienda todavía sin pasar al ERP le restan al stock que se publica, y cómo
/// se anota en el pedido el número del comprobante del ERP.
/// </summary>
public class TiendanubeTests
{
    [Fact]
    public void Solo_los_pedidos_que_no_pasaron_al_ERP_reservan_stock_y_se_suman_por_mercaderia()
    {
        var mapa = new TiendanubePedidosMapa();
        string alias = "prueba-" + Guid.NewGuid().ToString("N");
        var pedidos = mapa.Todos(alias);
        pedidos[1] = new TiendanubePedidoErp { Id = 1, Reservas = { ["ABC"] = 2m, ["XYZ"] = 1m } };
        pedidos[2] = new TiendanubePedidoErp { Id = 2, Reservas = { ["abc"] = 3m } };
        // Ya entró al ERP (tiene número interno): su mercadería ya está comprometida allá.
        pedidos[3] = new TiendanubePedidoErp { Id = 3, Numint = 77, Reservas = { ["ABC"] = 10m } };

        var reservados = mapa.Reservados(alias);

        Assert.Equal(2, reservados.Count);
        Assert.Equal(5m, reservados["ABC"]);
        Assert.Equal(1m, reservados["xyz"]);
    }

    [Theory]
    [InlineData("000312345678", "0003-12345678")]
    [InlineData("00031234567899", "0003-12345678")]
    [InlineData(" 123 ", "123")]
    [InlineData(null, "")]
    public void El_numero_del_comprobante_va_con_punto_de_venta_y_numero(string? nrocom, string esperado)
    {
        Assert.Equal(esperado, TiendanubeVistaErp.Nrocom(nrocom!));
    }
}
