/*
 * Tests Mercado Libre sales reading and the pricing rules. MercadoLibreVentasMapa.LeerAsync starts
 * from one order, follows its pack to every order in it, and merges them into one sale with summed
 * totals, fees and approved shipping. MercadoLibreCalculo turns ERP stock and price into what is
 * published. MercadoLibreVentasErp chooses the order's state and price list. The map's Guardar
 * merges a loose order that was saved earlier into the pack that contains it. The API is backed by
 * Respuestas, which serves fixed JSON by request path.
 */
using System.Net;
using System.Text;
using QuataTia.DTOs.MercadoLibre;
using SabioAPI.Services.MercadoLibre;

namespace Sabio.Tests.SabioAPI;

// Mercado Libre sales sync: how an order (or a pack of them) becomes one sale, and the stock and price published for an article.
public class MercadoLibreTests
{
    // Answers Mercado Libre's reads from a fixed set of paths; anything else is a 404 (read as "not there").
    private sealed class Respuestas(Dictionary<string, string> porRuta) : HttpMessageHandler
    {
        /// <summary>
        /// Only the path is matched, so query strings never change which answer is given.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            => Task.FromResult(porRuta.TryGetValue(req.RequestUri!.AbsolutePath, out var json)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{}") });
    }

    [Fact]
    public async Task Un_pack_entra_como_una_venta_con_los_renglones_y_cargos_de_todas_sus_ordenes()
    {
        // Order 1 names pack 900. The pack lists orders 1 and 2, and order 2 has no quantity, no
        // SKU and no payments.
        var api = new MercadoLibreApi(new HttpClient(new Respuestas(new()
        {
            ["/orders/1"] = """
                {"id":1,"pack_id":"900","status":"paid","total_amount":1000,"buyer":{"id":7,"nickname":"ANA"},
                "order_items":[{"item":{"id":"MLA1","title":"Taladro","seller_sku":"TAL"},"quantity":2,"unit_price":500,"sale_fee":60}],
                "payments":[{"status":"approved","shipping_cost":100},{"status":"rejected","shipping_cost":100}]}
                """,
            ["/packs/900"] = """{"orders":[{"id":1},{"id":2}]}""",
            ["/orders/2"] = """
                {"id":2,"status":"paid","total_amount":300,
                "order_items":[{"item":{"id":"MLA2","title":"Mecha"},"unit_price":300,"sale_fee":30}],"payments":[]}
                """,
        })), "t");

        // Reading starts from order "1". The pack is reached through order 1's pack_id.
        var venta = await MercadoLibreVentasMapa.LeerAsync(api, "1", CancellationToken.None);

        // The sale takes the pack's id and not the id of the order it started from.
        Assert.Equal("900", venta!.Id);
        Assert.Equal(["1", "2"], venta.Ordenes);
        Assert.Equal(["TAL", null], venta.Renglones.Select(r => r.Sku));
        Assert.Equal(1m, venta.Renglones[1].Cantidad);          // sin cantidad cuenta una
        // The total adds the two orders: 1000 + 300.
        Assert.Equal(1300m, venta.Total);
        Assert.Equal(150m, venta.Cargos);                        // el cargo es por unidad: 60 x 2 + 30
        Assert.Equal(100m, venta.Envio);                         // sólo los pagos aprobados
        // The net is the total less fees less shipping: 1300 - 150 - 100 = 1150.
        Assert.Equal(1150m, venta.Neto);
        Assert.Equal("paid", venta.Estado);
    }

    [Fact]
    public void El_stock_publicado_descuenta_el_resguardo_aplica_el_porcentaje_y_el_tope_y_respeta_el_minimo()
    {
        // Half of the available stock is published, and never more than 6 units.
        var reglas = new MercadoLibreReglasDTO { PorcentajeStock = 50, StockMaximo = 6 };

        Assert.Equal(6, MercadoLibreCalculo.Stock(reglas, null, false, 17.6m, 2));   // 17 - 2 = 15, 50 % = 7, tope 6
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, null, false, 1m, 2));      // el resguardo no deja negativo
        reglas.MinimoParaPublicar = 8;
        // The same 17.6 on hand still yields 6 after the cap, but 6 is below the minimum of 8, so
        // nothing is published.
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, null, false, 17.6m, 2));   // debajo del mínimo va sin stock
        // An exception marked SinStock publishes 0 even with 50 on hand.
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, new MercadoLibreExcepcionDTO { SinStock = true }, true, 50m, 0));
    }

    [Fact]
    public void El_precio_se_redondea_hacia_arriba_al_multiplo_con_su_terminacion_y_la_excepcion_de_la_marca_gana()
    {
        // The price goes up to the next value that ends in 90 within steps of 100. 1234 becomes
        // 1290, and 1290 already fits, so it stays.
        Assert.Equal(1290m, MercadoLibreCalculo.Redondear(1234m, 100m, 90m));
        Assert.Equal(1290m, MercadoLibreCalculo.Redondear(1290m, 100m, 90m));
        // With no ending given, 1201 rounds up to the next multiple of 100, which is 1300.
        Assert.Equal(1300m, MercadoLibreCalculo.Redondear(1201m, 100m));
        // A step of 0 rounds to cents only, so 12.345 becomes 12.35.
        Assert.Equal(12.35m, MercadoLibreCalculo.Redondear(12.345m, 0m));

        var reglas = new MercadoLibreReglasDTO
        {
            Excepciones = [new() { Tipo = "rubro", Numero = 3 }, new() { Tipo = "marca", Numero = 9 }],
        };
        // Rubro 3 and marca 9 both have exceptions, and the marca one is returned. When the marca
        // is 1, which has no exception, the rubro one applies.
        Assert.Equal("marca", MercadoLibreCalculo.Excepcion(reglas, 3, 0, 9)!.Tipo);
        Assert.Equal("rubro", MercadoLibreCalculo.Excepcion(reglas, 3, 0, 1)!.Tipo);
    }

    [Fact]
    public void El_pedido_toma_el_primer_estado_que_pide_la_factura_y_que_el_pedido_muestra()
    {
        // The second list is walked in order, and the first entry that also appears in the first
        // list is taken. 9 is not in "2, 5" but 5 is. The space after the comma does not matter.
        Assert.Equal((short)5, MercadoLibreVentasErp.EstadoDelPedido("2, 5", "9,5,2"));   // manda el orden de la factura
        // Neither 3 nor x nor 0 is in "2,5", so the result falls back to 0.
        Assert.Equal((short)0, MercadoLibreVentasErp.EstadoDelPedido("2,5", "3,x,0"));    // ninguno en común: 0
    }

    [Fact]
    public void La_lista_del_pedido_es_la_de_la_regla_si_el_comprobante_la_ofrece_y_si_no_la_marcada_por_defecto()
    {
        // The voucher offers lists 1 and 2, and list 2 is marked as the default.
        var ofrecidas = new global::QuataTia.DTOs.Comprobantes.ListasPreciosComprobanteDTO
        {
            Cabecera = [new() { Numero = 1 }, new() { Numero = 2 }],
            PorDefecto = 2,
        };

        Assert.Equal((short)1, MercadoLibreVentasErp.ListaDelPedido(1, ofrecidas));
        Assert.Equal((short)2, MercadoLibreVentasErp.ListaDelPedido(3, ofrecidas));      // la 3 no está: la por defecto
        ofrecidas.PorDefecto = 0;
        Assert.Equal((short)3, MercadoLibreVentasErp.ListaDelPedido(3, ofrecidas));      // sin defecto queda la de la regla
        // With no rule list, no lists offered and no default, the order ends up on list 1.
        Assert.Equal((short)1, MercadoLibreVentasErp.ListaDelPedido(null, new() { Cabecera = [] }));
    }

    [Fact]
    public void Una_orden_guardada_suelta_le_pasa_al_pack_su_factura_y_su_recibo()
    {
        var mapa = new MercadoLibreVentasMapa();
        // A fresh alias per run keeps this test's saved sales apart from anything else stored
        // under another alias.
        var alias = "test-absorber-" + Guid.NewGuid().ToString("N");
        mapa.Guardar(alias, new MercadoLibreVentaDTO { Id = "5", Ordenes = ["5"], Fecha = DateTime.Now,
            Factura = "000100000007B", FacturaAsiento = 70, FacturaSubida = true, Recibo = "R-1", ReciboAsiento = 71 });

        // Pack 900 lists order 5 among its orders. Saving the pack carries over the invoice and
        // receipt already recorded on the loose sale "5".
        mapa.Guardar(alias, new MercadoLibreVentaDTO { Id = "900", Ordenes = ["5", "6"], Fecha = DateTime.Now });

        var pack = mapa.Venta(alias, "900")!;
        Assert.Equal(("000100000007B", 70, true, "R-1", 71), (pack.Factura, pack.FacturaAsiento, pack.FacturaSubida, pack.Recibo, pack.ReciboAsiento));
        // After the merge, looking up order 5 returns the pack object itself, not a separate copy.
        Assert.Same(pack, mapa.Venta(alias, "5"));
    }

    [Fact]
    public void La_respuesta_de_una_calificacion_se_lee_como_objeto_o_como_texto()
    {
        // Calificacion is a private static method, so it is reached through reflection and passed
        // the parsed JSON node as its only argument.
        var leer = typeof(MercadoLibreVentasService).GetMethod("Calificacion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        MercadoLibreCalificacionDTO Leer(string json) => (MercadoLibreCalificacionDTO)leer.Invoke(null, [System.Text.Json.Nodes.JsonNode.Parse(json)])!;

        Assert.Equal("Gracias", Leer("""{"id":5,"reply":{"text":"Gracias"}}""").Respuesta);
        // The reply is read the same way whether it is a nested object with text or a plain
        // string.
        Assert.Equal("Gracias", Leer("""{"id":5,"reply":"Gracias"}""").Respuesta);
    }
}
