using QuataTia.DTOs.MercadoLibre;
using SabioAPI.Services.MercadoLibre;
using SabioAPI.Services.Tiendanube;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Lo que se decide al mandar precio y stock a Mercado Libre y a Tiendanube: redondeo del precio,
/// excepción que aplica, stock publicado (resguardo, porcentaje, tope, mínimo, sin control) y oferta.
/// </summary>
public class PublicacionCalculoTests
{
    // ── Mercado Libre: precio ──
    [Theory]
    [InlineData(1234, 100, 0, 1300)]     // múltiplo hacia arriba
    [InlineData(1234, 100, 90, 1290)]    // terminado en 90
    [InlineData(1290, 100, 90, 1290)]    // ya termina en 90: queda
    [InlineData(1234, 100, 150, 1300)]   // terminación imposible: se ignora
    [InlineData(12.345, 0, 0, 12.35)]    // sin múltiplo: a centavos, la mitad hacia arriba
    public void MercadoLibre_Redondear_nunca_baja_el_precio(decimal valor, decimal multiplo, decimal terminaEn, decimal esperado)
        => Assert.Equal(esperado, MercadoLibreCalculo.Redondear(valor, multiplo, terminaEn));

    // ── Mercado Libre: excepción ──
    [Fact]
    public void MercadoLibre_Excepcion_marca_antes_que_subrubro_antes_que_rubro()
    {
        var rubro = new MercadoLibreExcepcionDTO { Tipo = "rubro", Numero = 1 };
        var subrubro = new MercadoLibreExcepcionDTO { Tipo = "subrubro", Numero = 2 };
        var marca = new MercadoLibreExcepcionDTO { Tipo = "marca", Numero = 3 };
        var reglas = new MercadoLibreReglasDTO { Excepciones = [rubro, subrubro, marca] };

        Assert.Same(marca, MercadoLibreCalculo.Excepcion(reglas, 1, 2, 3));
        Assert.Same(subrubro, MercadoLibreCalculo.Excepcion(reglas, 1, 2, 9));
        Assert.Same(rubro, MercadoLibreCalculo.Excepcion(reglas, 1, 8, 9));
        Assert.Null(MercadoLibreCalculo.Excepcion(reglas, 7, 8, 9));
    }

    // ── Mercado Libre: stock ──
    [Fact]
    public void MercadoLibre_Stock_entero_menos_resguardo_nunca_negativo()
    {
        var reglas = new MercadoLibreReglasDTO();
        Assert.Equal(15, MercadoLibreCalculo.Stock(reglas, null, false, 17.6m, 2));
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, null, false, 3m, 5));
    }

    [Fact]
    public void MercadoLibre_Stock_porcentaje_tope_y_minimo()
    {
        Assert.Equal(7, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { PorcentajeStock = 50 }, null, false, 15m, 0));
        Assert.Equal(15, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { PorcentajeStock = 0 }, null, false, 15m, 0));
        Assert.Equal(5, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { StockMaximo = 5 }, null, false, 15m, 0));
        // El tope de la excepción reemplaza al general.
        Assert.Equal(3, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { StockMaximo = 5 }, new MercadoLibreExcepcionDTO { StockMaximo = 3 }, false, 15m, 0));
        // Debajo del mínimo para publicar, va en cero.
        Assert.Equal(0, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { MinimoParaPublicar = 4 }, null, false, 3m, 0));
        Assert.Equal(4, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { MinimoParaPublicar = 4 }, null, false, 4m, 0));
    }

    [Fact]
    public void MercadoLibre_Stock_sin_control_y_excepcion_sin_stock()
    {
        var reglas = new MercadoLibreReglasDTO { StockSinControl = 10 };
        Assert.Equal(10, MercadoLibreCalculo.Stock(reglas, null, true, 0m, 0));
        Assert.Equal(0, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { StockSinControl = -3 }, null, true, 0m, 0));
        // La excepción sin stock gana a todo, también al valor fijo.
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, new MercadoLibreExcepcionDTO { SinStock = true }, true, 100m, 0));
    }

    [Fact]
    public void MercadoLibre_error_de_la_api_explicado_y_si_es_definitivo()
    {
        var foto = new MercadoLibreApiException(400, "item.pictures invalid", "item.pictures.missing");
        Assert.True(foto.Definitivo);
        Assert.Contains("foto", foto.ParaElUsuario);
        Assert.False(new MercadoLibreApiException(429, "too many", "x").Definitivo);
        Assert.False(new MercadoLibreApiException(500, "boom", "x").Definitivo);
        Assert.True(new MercadoLibreApiException(401, "no", "x").SinPermiso);
    }

    // ── Tiendanube ──
    [Theory]
    [InlineData(1234, 10, 1240)]
    [InlineData(1240, 10, 1240)]
    [InlineData(99.994, 0, 99.99)]
    public void Tiendanube_Redondear_hacia_arriba_al_multiplo(decimal valor, decimal multiplo, decimal esperado)
        => Assert.Equal(esperado, TiendanubeCalculo.Redondear(valor, multiplo));

    [Fact]
    public void Tiendanube_stock_de_una_ubicacion_descuenta_comprometido_reservado_y_resguardo()
    {
        Assert.Equal(6, TiendanubeCalculo.Publica(10.7m, 2m, 1m, 1));   // floor(10.7-2-1)=7, menos 1
        Assert.Equal(0, TiendanubeCalculo.Publica(3m, 2m, 0m, 5));      // nunca negativo
        Assert.Equal(10, TiendanubeCalculo.Publica(10m, 0m, 0m, 0));
    }

    [Fact]
    public void Tiendanube_promocional_solo_si_la_oferta_baja_el_precio()
    {
        Assert.Equal(80m, TiendanubeCalculo.Promocional(100m, 80m));
        Assert.Null(TiendanubeCalculo.Promocional(100m, 100m));
        Assert.Null(TiendanubeCalculo.Promocional(100m, 120m));
        Assert.Null(TiendanubeCalculo.Promocional(null, 80m));
        Assert.Null(TiendanubeCalculo.Promocional(100m, null));
    }
}
