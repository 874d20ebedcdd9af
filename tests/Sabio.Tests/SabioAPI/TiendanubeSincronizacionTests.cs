using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Tiendanube;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Tiendanube: lo que se decide al mandar stock y precio (el stock total de un producto) y cómo
/// se habla con la API de la tienda (dirección de la configuración, llave, conteos, errores, firma).
/// </summary>
public class TiendanubeSincronizacionTests
{
    private sealed class Respuestas(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Pedidos { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Pedidos.Add(request);
            return Task.FromResult(responder(request));
        }
    }

    private sealed class Fabrica(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    private static TiendanubeApp App(HttpMessageHandler handler, string? urlApi = null) =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:Tiendanube:AppId"] = "123",
            ["Settings:Tiendanube:ClientSecret"] = "secreto",
            ["Settings:Tiendanube:UrlApi"] = urlApi,
        }).Build(), new Fabrica(handler));

    private static HttpResponseMessage Json(HttpStatusCode estado, string cuerpo) =>
        new(estado) { Content = new StringContent(cuerpo, Encoding.UTF8, "application/json") };

    // --- decisiones de stock ---

    [Fact]
    public void StockTotal_suma_las_ubicaciones()
    {
        var p = new TiendanubePublicable(100m, null, null, new Dictionary<string, int?> { ["a"] = 3, ["b"] = 4 });
        Assert.Equal(7, p.StockTotal);
    }

    [Fact]
    public void StockTotal_es_desconocido_si_alguna_ubicacion_no_tiene_numero()
    {
        var p = new TiendanubePublicable(100m, null, null, new Dictionary<string, int?> { ["a"] = 3, ["b"] = null });
        Assert.Null(p.StockTotal);
    }

    // --- la API de la tienda ---

    [Fact]
    public async Task Api_usa_la_direccion_de_la_configuracion_la_tienda_y_la_llave()
    {
        var h = new Respuestas(_ => Json(HttpStatusCode.OK, "{\"id\":1}"));
        await App(h, "https://api.ejemplo.test/v9/").Api(42, "llave").LeerAsync("products/1");
        var pedido = Assert.Single(h.Pedidos);
        Assert.Equal("https://api.ejemplo.test/v9/42/products/1", pedido.RequestUri!.ToString());
        Assert.Equal("bearer llave", pedido.Headers.GetValues("Authentication").Single());
    }

    [Fact]
    public async Task Leer_lo_que_no_esta_da_null_y_un_rechazo_es_definitivo()
    {
        var h = new Respuestas(r => r.RequestUri!.AbsolutePath.EndsWith("/no")
            ? Json(HttpStatusCode.NotFound, "{}")
            : Json(HttpStatusCode.UnprocessableEntity, "{\"code\":422}"));
        var api = App(h).Api(1, "t");
        Assert.Null(await api.LeerAsync("no"));
        var ex = await Assert.ThrowsAsync<TiendanubeApiException>(() => api.CrearAsync("products", new { }));
        Assert.Equal(422, ex.Estado);
        Assert.True(ex.Definitivo);
        Assert.False(ex.SinPermiso);
    }

    [Fact]
    public async Task Contar_lee_el_total_del_encabezado_pidiendo_una_fila()
    {
        var h = new Respuestas(_ =>
        {
            var r = Json(HttpStatusCode.OK, "[{\"id\":1}]");
            r.Headers.Add("x-total-count", "57");
            return r;
        });
        Assert.Equal(57, await App(h).Api(1, "t").ContarAsync("orders?status=open"));
        Assert.EndsWith("orders?status=open&per_page=1", h.Pedidos.Single().RequestUri!.ToString());
    }

    [Fact]
    public async Task Todos_pide_paginas_hasta_el_tope()
    {
        string Pagina(int desde, int cuantos) => "[" + string.Join(",", Enumerable.Range(desde, cuantos).Select(i => $"{{\"id\":{i}}}")) + "]";
        var h = new Respuestas(r => Json(HttpStatusCode.OK, r.RequestUri!.Query.Contains("page=1") && !r.RequestUri.Query.Contains("page=10")
            ? Pagina(0, 200) : Pagina(200, 200)));
        var filas = await App(h).Api(1, "t").TodosAsync("orders", 250);
        Assert.Equal(250, filas.Count);
        Assert.Equal(2, h.Pedidos.Count);
    }

    [Fact]
    public async Task El_trafico_se_vuelve_a_pedir()
    {
        int n = 0;
        var h = new Respuestas(_ =>
        {
            if (n++ == 0)
            {
                var r = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
                r.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
                return r;
            }
            return Json(HttpStatusCode.OK, "{\"ok\":true}");
        });
        var nodo = await App(h).Api(1, "t").LeerAsync("store");
        Assert.Equal("true", TiendanubeApp.Texto(nodo!["ok"]));
        Assert.Equal(2, h.Pedidos.Count);
    }

    // --- los avisos de la tienda ---

    [Fact]
    public void Firma_valida_solo_con_el_secreto_de_la_aplicacion()
    {
        var app = App(new Respuestas(_ => new HttpResponseMessage(HttpStatusCode.OK)));
        byte[] cuerpo = Encoding.UTF8.GetBytes("{\"store_id\":1,\"event\":\"order/paid\"}");
        string buena = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secreto"), cuerpo)).ToLowerInvariant();
        string mala = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("otro"), cuerpo));
        Assert.True(app.FirmaValida(cuerpo, buena));
        Assert.False(app.FirmaValida(cuerpo, mala));
        Assert.False(app.FirmaValida(cuerpo, null));
        Assert.False(app.FirmaValida(cuerpo, "no-es-hex"));
    }

    [Fact]
    public void Texto_da_el_json_de_los_valores_y_null_para_objetos()
    {
        var n = System.Text.Json.Nodes.JsonNode.Parse("{\"a\":12345,\"b\":\"x\",\"c\":{}}")!;
        Assert.Equal("12345", TiendanubeApp.Texto(n["a"]));
        Assert.Equal("x", TiendanubeApp.Texto(n["b"]));
        Assert.Null(TiendanubeApp.Texto(n["c"]));
    }
}
