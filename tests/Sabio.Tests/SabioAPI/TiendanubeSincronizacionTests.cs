/*
 * Tests the store sync against a fake HTTP pipeline. Respuestas records every outgoing request and
 * answers with a function the test supplies, and Fabrica hands that same handler to TiendanubeApp
 * through IHttpClientFactory. The API tests then inspect the recorded requests and the exceptions
 * thrown: URL, header, paging, retry, signature. The payment-link, abandoned-cart and coupon tests
 * share ConectadaAsync. It saves a connection into an in-memory SQLite base and returns an
 * HttpContext whose user carries that alias, so each service finds its store. The Correo double
 * captures what would have been mailed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Tiendanube;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Tiendanube;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Tiendanube: lo que se decide al mandar stock y precio (el stock total de un producto) y cómo
/// se habla con la API de la tienda (dirección de la configuración, llave, conteos, errores, firma).
/// </summary>
public class TiendanubeSincronizacionTests
{
    /// <summary>
    /// Each request is appended to Pedidos before the responder runs, so tests can count calls and
    /// read each URI, method and header afterwards.
    /// </summary>
    private sealed class Respuestas(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Pedidos { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Pedidos.Add(request);
            // The responder runs synchronously, which is why the handlers below read request
            // bodies with .Result.
            return Task.FromResult(responder(request));
        }
    }

    /// <summary>
    /// The client name is ignored and every client wraps the same handler. disposeHandler: false
    /// keeps the shared Respuestas and its Pedidos alive after a service disposes its client.
    /// </summary>
    private sealed class Fabrica(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>
    /// AppId "123" and ClientSecret "secreto" are fixed here. The signature test signs with that
    /// same secret. A null urlApi stores the UrlApi key with no value.
    /// </summary>
    private static TiendanubeApp App(HttpMessageHandler handler, string? urlApi = null) =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:Tiendanube:AppId"] = "123",
            ["Settings:Tiendanube:ClientSecret"] = "secreto",
            ["Settings:Tiendanube:UrlApi"] = urlApi,
        }).Build(), new Fabrica(handler));

    /// <summary>
    /// Only the status code and a UTF-8 JSON body are set; the tests steer the error paths by
    /// status alone.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode estado, string cuerpo) =>
        new(estado) { Content = new StringContent(cuerpo, Encoding.UTF8, "application/json") };

    // --- decisiones de stock ---

    [Fact]
    public void StockTotal_suma_las_ubicaciones()
    {
        // Locations a=3 and b=4 add up to 7.
        var p = new TiendanubePublicable(100m, null, null, new Dictionary<string, int?> { ["a"] = 3, ["b"] = 4 });
        Assert.Equal(7, p.StockTotal);
    }

    [Fact]
    public void StockTotal_es_desconocido_si_alguna_ubicacion_no_tiene_numero()
    {
        // A single location with no number makes the whole total null, rather than counting it as
        // 0, which would give 3.
        var p = new TiendanubePublicable(100m, null, null, new Dictionary<string, int?> { ["a"] = 3, ["b"] = null });
        Assert.Null(p.StockTotal);
    }

    // --- la API de la tienda ---

    [Fact]
    public async Task Api_usa_la_direccion_de_la_configuracion_la_tienda_y_la_llave()
    {
        var h = new Respuestas(_ => Json(HttpStatusCode.OK, "{\"id\":1}"));
        // The expected URL is the configured base, then store id 42, then the relative path. The
        // token goes in a header literally named Authentication, with a lowercase "bearer" prefix.
        await App(h, "https://api.ejemplo.test/v9/").Api(42, "llave").LeerAsync("products/1");
        var pedido = Assert.Single(h.Pedidos);
        Assert.Equal("https://api.ejemplo.test/v9/42/products/1", pedido.RequestUri!.ToString());
        Assert.Equal("bearer llave", pedido.Headers.GetValues("Authentication").Single());
    }

    [Fact]
    public async Task Leer_lo_que_no_esta_da_null_y_un_rechazo_es_definitivo()
    {
        // Paths ending in "/no" get 404 and everything else gets 422, so one handler drives both
        // the read and the create.
        var h = new Respuestas(r => r.RequestUri!.AbsolutePath.EndsWith("/no")
            ? Json(HttpStatusCode.NotFound, "{}")
            : Json(HttpStatusCode.UnprocessableEntity, "{\"code\":422}"));
        var api = App(h).Api(1, "t");
        // A 404 on a read comes back as null instead of an exception.
        Assert.Null(await api.LeerAsync("no"));
        // A 422 becomes TiendanubeApiException with Estado 422. It is marked Definitivo and not
        // SinPermiso.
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
            // The count comes from the x-total-count header, not from the body, which holds a
            // single row.
            r.Headers.Add("x-total-count", "57");
            return r;
        });
        Assert.Equal(57, await App(h).Api(1, "t").ContarAsync("orders?status=open"));
        // The query already in the path is kept, and per_page=1 is appended with "&".
        Assert.EndsWith("orders?status=open&per_page=1", h.Pedidos.Single().RequestUri!.ToString());
    }

    [Fact]
    public async Task Todos_pide_paginas_hasta_el_tope()
    {
        // Builds a JSON array of cuantos objects with ids from desde up to desde+cuantos-1.
        string Pagina(int desde, int cuantos) => "[" + string.Join(",", Enumerable.Range(desde, cuantos).Select(i => $"{{\"id\":{i}}}")) + "]";
        // A query with "page=1" but not "page=10" is the first page, ids 0..199. Any other page
        // gets ids 200..399. The "page=10" check stops page 10 from matching "page=1" as a
        // substring.
        var h = new Respuestas(r => Json(HttpStatusCode.OK, r.RequestUri!.Query.Contains("page=1") && !r.RequestUri.Query.Contains("page=10")
            ? Pagina(0, 200) : Pagina(200, 200)));
        // With a cap of 250 and 200 rows per page, page 1 gives 200 and page 2 gives 200 more. The
        // result is cut to 250 and no third page is requested, so there are two requests.
        var filas = await App(h).Api(1, "t").TodosAsync("orders", 250);
        Assert.Equal(250, filas.Count);
        Assert.Equal(2, h.Pedidos.Count);
    }

    [Fact]
    public async Task Una_pagina_de_productos_que_no_es_una_lista_deja_el_mapa_como_estaba()
    {
        string Pagina(int desde, int cuantos) => "[" + string.Join(",", Enumerable.Range(desde, cuantos).Select(i => $"{{\"id\":{i}}}")) + "]";
        bool falla = false;
        // Only "/products" returns data. The first page gives ids 1..200. A later page gives id
        // 201 while falla is false, and a JSON object instead of an array once falla is true.
        // Every other path gets an empty list.
        var h = new Respuestas(r => Json(HttpStatusCode.OK, !r.RequestUri!.AbsolutePath.EndsWith("/products") ? "[]"
            : r.RequestUri.Query.Contains("page=1&") ? Pagina(1, 200) : falla ? "{\"code\":500}" : Pagina(201, 1)));
        var mapa = new TiendanubeMapa(App(h));
        // A fresh alias keeps this test's map entry apart from entries under any other alias.
        string alias = "mapa-" + Guid.NewGuid().ToString("N");
        // The first read succeeds: 200 + 1 = 201 products.
        await mapa.LeerTiendaAsync(alias, new TiendanubeConexion { TiendaId = 1, Token = "t" });
        // Flipped after the first read, so only the second read meets the malformed second page.
        falla = true;

        await mapa.LeerTiendaAsync(alias, new TiendanubeConexion { TiendaId = 1, Token = "t" });

        // Still 201: a page that is not a list leaves the map from the first read in place instead
        // of a partial one.
        Assert.Equal(201, mapa.Leer(alias).Productos.Count);
    }

    [Fact]
    public async Task El_trafico_se_vuelve_a_pedir()
    {
        int n = 0;
        var h = new Respuestas(_ =>
        {
            // n++ == 0 holds only on the first call. That call gets 429 with a zero Retry-After,
            // so the retry happens without waiting; every later call gets 200.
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
        // Two requests: the throttled one and its retry, whose body is what LeerAsync returned.
        Assert.Equal(2, h.Pedidos.Count);
    }

    // --- los avisos de la tienda ---

    [Fact]
    public void Firma_valida_solo_con_el_secreto_de_la_aplicacion()
    {
        // The handler is not expected to be reached, since signature checking uses only the body,
        // the header value and the configured secret.
        var app = App(new Respuestas(_ => new HttpResponseMessage(HttpStatusCode.OK)));
        byte[] cuerpo = Encoding.UTF8.GetBytes("{\"store_id\":1,\"event\":\"order/paid\"}");
        // The valid signature is HMAC-SHA256 over the raw body bytes, keyed with ClientSecret and
        // written in lowercase hex. The bad one uses another key and uppercase hex.
        string buena = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secreto"), cuerpo)).ToLowerInvariant();
        string mala = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("otro"), cuerpo));
        Assert.True(app.FirmaValida(cuerpo, buena));
        Assert.False(app.FirmaValida(cuerpo, mala));
        // Null and non-hex values give false rather than throwing.
        Assert.False(app.FirmaValida(cuerpo, null));
        Assert.False(app.FirmaValida(cuerpo, "no-es-hex"));
    }

    [Fact]
    public void Texto_da_el_json_de_los_valores_y_null_para_objetos()
    {
        // Texto gives the JSON text of scalar values, so 12345 becomes "12345" and a string loses
        // its quotes. It gives null for an object.
        var n = System.Text.Json.Nodes.JsonNode.Parse("{\"a\":12345,\"b\":\"x\",\"c\":{}}")!;
        Assert.Equal("12345", TiendanubeApp.Texto(n["a"]));
        Assert.Equal("x", TiendanubeApp.Texto(n["b"]));
        Assert.Null(TiendanubeApp.Texto(n["c"]));
    }

    // --- los links de pago ---

    private sealed class Base(SqliteConnection conexion) : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored and every context opens on the same open connection. An in-memory
        /// SQLite base exists only while that connection stays open, so sharing it is what lets
        /// each context see the tables.
        /// </summary>
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    // Sin el AsyncLocal de HttpContextAccessor: el pedido armado en el ayudante llega al servicio.
    private sealed class Contexto(HttpContext http) : IHttpContextAccessor
    {
        /// <summary>
        /// Assignments are discarded, so the fixed HttpContext with its Alias claim always stays in
        /// place.
        /// </summary>
        public HttpContext? HttpContext { get => http; set { } }
    }

    private sealed class Correo : IAgendaMailer
    {
        /// <summary>
        /// Only company sends land in Mandados. The per-user send throws NotSupportedException, so
        /// a test fails outright if a service takes that path.
        /// </summary>
        public List<(string Para, string Html)> Mandados { get; } = [];
        public Task<string> AvisoConfiguracionAsync(string alias) => Task.FromResult<string>(null!);
        public Task<string> EnviarComoEmpresaAsync(string alias, string para, string responderA, string asunto, string html, IReadOnlyList<AgendaAdjunto> adjuntos, CancellationToken ct)
        {
            Mandados.Add((para, html));
            return Task.FromResult<string>(null!);
        }
        public Task<AgendaEnvio> EnviarDeAsync(string alias, int usuario, IReadOnlyList<string> para, string responderA, string asunto, string html, IReadOnlyList<AgendaAdjunto> adjuntos, CancellationToken ct)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Order matters here: the tables are created first, GuardarAsync then saves the connection
    /// under a fresh alias, and the returned context carries that alias as a claim. That is how the
    /// services locate the store.
    /// </summary>
    private static async Task<(Base Db, TiendanubeConexiones Conexiones, Contexto Http, TiendanubeApp App, Correo Correo)> ConectadaAsync(Respuestas h)
    {
        // The connection is opened and left open for the whole test, because closing it would drop
        // the in-memory base.
        var cn = new SqliteConnection("Data Source=:memory:");
        cn.Open();
        using (var cmd = cn.CreateCommand())
        {
            // Only EMPRESAS and PARAMETROS are created, by hand, and PARAMETROS has a composite
            // key on EMPRES and CODIGO.
            cmd.CommandText = """
                CREATE TABLE EMPRESAS (NUMERO INTEGER PRIMARY KEY);
                CREATE TABLE PARAMETROS (EMPRES INTEGER, CODIGO TEXT, DESCRI TEXT, TIPO TEXT, CONFIG TEXT, TEXTO1 TEXT, TEXTO2 TEXT,
                    MEMO1 TEXT, MEMO2 TEXT, NUMER1 NUMERIC, NUMER2 NUMERIC, FECHA1 TEXT, FECHA2 TEXT, BOOLE1 INTEGER, BOOLE2 INTEGER,
                    PRIMARY KEY (EMPRES, CODIGO));
                """;
            cmd.ExecuteNonQuery();
        }
        // Settings:Llave is the only configuration AgendaOAuth receives here.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Settings:Llave"] = "llave-de-prueba" }).Build();
        var conexiones = new TiendanubeConexiones(new Base(cn), new AgendaOAuth(config, new Fabrica(h)), new TiendanubeActivas());
        string alias = "links-" + Guid.NewGuid().ToString("N");
        await conexiones.GuardarAsync(alias, new TiendanubeConexion { TiendaId = 1, Token = "t", Tienda = { Nombre = "La Tienda" } });
        var http = new Contexto(new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", alias)], "prueba")) });
        // This base URL has no trailing slash, unlike the one in the first API test.
        var app = App(h, "https://tienda.prueba/v1");
        // A new Base is returned on the same connection cn, so it sees the same data as the one
        // given to conexiones.
        return (new Base(cn), conexiones, http, app, new Correo());
    }

    private static async Task<(TiendanubeLinksService Links, Correo Correo)> LinksAsync(Respuestas h)
    {
        var (_, conexiones, http, app, correo) = await ConectadaAsync(h);
        // The arguments passed as null! are not built; these tests pass only while the paths they
        // exercise leave them unused.
        return (new TiendanubeLinksService(http, app, conexiones, new TiendanubeMapa(app), new TiendanubeActividad(null!), correo, null!), correo);
    }

    // --- los carritos abandonados ---

    private static async Task<(TiendanubeClientesService Clientes, Correo Correo)> ClientesAsync(Respuestas h)
    {
        var (db, conexiones, http, app, correo) = await ConectadaAsync(h);
        return (new TiendanubeClientesService(http, db, app, conexiones, null!, new TiendanubePedidosMapa(), new TiendanubeActividad(null!), correo), correo);
    }

    /// <summary>
    /// A GET returns one abandoned checkout, id 9, with product 3 at price 100. contact_email is
    /// pasted in raw JSON, so callers pass either a quoted string or the literal null. Any other
    /// method is taken as coupon creation: its body is stored in cupones and answered with 201.
    /// </summary>
    private static Respuestas Carrito(string mail, List<JsonNode?> cupones) => new(r =>
    {
        if (r.Method == HttpMethod.Get)
            return Json(HttpStatusCode.OK, $$"""[{"id":9,"contact_name":"José Pérez","contact_email":{{mail}},"total":"100","abandoned_checkout_url":"https://tienda.prueba/carrito/9","products":[{"product_id":3,"price":"100"}]}]""");
        cupones.Add(JsonNode.Parse(r.Content!.ReadAsStringAsync().Result));
        return Json(HttpStatusCode.Created, "{\"id\":1}");
    });

    [Fact]
    public async Task Recuperar_un_carrito_le_crea_un_cupon_de_sus_productos_y_le_manda_el_link_por_mail()
    {
        List<JsonNode?> cupones = [];
        var (clientes, correo) = await ClientesAsync(Carrito("\"jose@prueba.com\"", cupones));

        // A percentage coupon of 150 lasting 48 hours.
        var dto = await clientes.RecuperarAsync(9, new TiendanubeRecuperarCarritoRequestDTO { Cupon = "porcentaje", Valor = 150, Horas = 48 });

        Assert.True(dto.Success, dto.Error?.Detail);
        var cupon = Assert.Single(cupones)!;
        // The code is the VUELVE prefix plus the contact's first name, uppercased with its accent
        // dropped.
        Assert.Equal("VUELVEJOSE", dto.Cupon);
        // The requested 150 % is sent as 90, so the percentage is capped at 90.
        Assert.Equal("90", TiendanubeApp.Texto(cupon["value"]));
        // The coupon is limited to the cart's product_id 3.
        Assert.Equal("3", TiendanubeApp.Texto(cupon["products"]![0]));
        // 48 hours turn into an end date two days from today, written as yyyy-MM-dd.
        Assert.Equal(DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"), TiendanubeApp.Texto(cupon["end_date"]));
        Assert.Equal("jose@prueba.com", dto.Resultado);
        var (para, html) = Assert.Single(correo.Mandados);
        Assert.Equal("jose@prueba.com", para);
        Assert.Contains("https://tienda.prueba/carrito/9", html);
        Assert.Contains("VUELVEJOSE", dto.Mensaje);
    }

    [Fact]
    public async Task El_mensaje_del_carrito_promete_el_descuento_que_lleva_el_cupon()
    {
        var (clientes, _) = await ClientesAsync(Carrito("\"jose@prueba.com\"", []));

        var dto = await clientes.RecuperarAsync(9, new TiendanubeRecuperarCarritoRequestDTO { Cupon = "porcentaje", Valor = 150, Horas = 48 });

        // The message promises the capped 90 %, not the 150 % that was requested.
        Assert.Contains("90 % de descuento", dto.Mensaje);
    }

    [Fact]
    public async Task Un_carrito_sin_mail_deja_el_mensaje_para_copiar_y_no_manda_nada()
    {
        // The literal null as contact_email leaves the cart with no address.
        var (clientes, correo) = await ClientesAsync(Carrito("null", []));

        // A free-shipping coupon, which needs no Valor.
        var dto = await clientes.RecuperarAsync(9, new TiendanubeRecuperarCarritoRequestDTO { Cupon = "envio" });

        Assert.True(dto.Success, dto.Error?.Detail);
        // With no address, Resultado stays null and nothing is mailed, but the message is still
        // built.
        Assert.Null(dto.Resultado);
        Assert.Empty(correo.Mandados);
        Assert.Contains("el envío es gratis", dto.Mensaje);
    }

    [Fact]
    public async Task El_link_de_pago_es_un_borrador_sin_pagar_que_se_manda_por_mail_con_la_direccion_de_pago()
    {
        JsonNode? enviado = null;
        // Each request overwrites enviado with its parsed body. The reply mimics a created draft
        // order: id 55 with a checkout_url.
        var h = new Respuestas(r =>
        {
            enviado = JsonNode.Parse(r.Content!.ReadAsStringAsync().Result);
            return Json(HttpStatusCode.Created, "{\"id\":55,\"contact_name\":\"Ana\",\"total\":\"1500.00\",\"checkout_url\":\"https://tienda.prueba/pagar/55\",\"products\":[{\"name\":\"Remera\",\"quantity\":2}]}");
        });
        var (links, correo) = await LinksAsync(h);

        var dto = await links.CrearAsync(new TiendanubeCrearLinkRequestDTO { Mail = "ana@prueba.com", Nombre = "Ana", Canal = "mail", Renglones = { new() { VarianteId = 7, Cantidad = 2 } } });

        Assert.True(dto.Success, dto.Error?.Detail);
        Assert.Equal(HttpMethod.Post, Assert.Single(h.Pedidos).Method);
        Assert.EndsWith("/draft_orders", h.Pedidos[0].RequestUri!.AbsolutePath);
        // The body sends payment_status "unpaid" and variant_id 7 for the one line.
        Assert.Equal("unpaid", TiendanubeApp.Texto(enviado!["payment_status"]));
        Assert.Equal("7", TiendanubeApp.Texto(enviado["products"]![0]!["variant_id"]));
        // The link URL is the draft order's checkout_url from the response.
        Assert.Equal("https://tienda.prueba/pagar/55", dto.Link.Url);
        var (para, html) = Assert.Single(correo.Mandados);
        Assert.Equal("ana@prueba.com", para);
        Assert.Contains("https://tienda.prueba/pagar/55", html);
    }

    [Fact]
    public async Task Sin_un_mail_valido_no_se_crea_el_link_en_la_tienda()
    {
        var h = new Respuestas(_ => Json(HttpStatusCode.Created, "{}"));
        var (links, _) = await LinksAsync(h);

        // The address has no domain, so the request is rejected before any call reaches the store
        // and Pedidos stays empty.
        var dto = await links.CrearAsync(new TiendanubeCrearLinkRequestDTO { Mail = "ana", Renglones = { new() { VarianteId = 7 } } });

        Assert.False(dto.Success);
        Assert.Empty(h.Pedidos);
    }

    // --- los cupones ---

    [Fact]
    public async Task Un_cupon_nuevo_se_crea_con_el_ultimo_dia_ya_sumado_y_vuelve_como_se_cargo()
    {
        JsonObject? enviado = null;
        var h = new Respuestas(r =>
        {
            // Echo handler: it parses the body, adds id 5 and returns it as the created coupon.
            // The returned DTO therefore shows how the service reads back what it sent.
            enviado = JsonNode.Parse(r.Content!.ReadAsStringAsync().Result)!.AsObject();
            enviado["id"] = 5;
            return Json(HttpStatusCode.Created, enviado.ToJsonString());
        });
        var (_, conexiones, http, app, _) = await ConectadaAsync(h);
        // Only http, app, conexiones, the map and the activity log are real; the rest are null!.
        var promociones = new TiendanubePromocionesService(http, null!, null!, null!, app, conexiones, new TiendanubeMapa(app), null!, new TiendanubeActividad(null!));
        var hasta = DateTime.Today.AddDays(10);

        var dto = await promociones.GuardarCuponAsync(new TiendanubeCuponDTO
        {
            Codigo = "FDEZ15", Tipo = "percentage", Valor = 15m, Hasta = hasta, MaxUsos = 100, Activo = true, Productos = [3]
        });

        Assert.True(dto.Success, dto.Error?.Detail);
        Assert.Equal(HttpMethod.Post, Assert.Single(h.Pedidos).Method);
        Assert.EndsWith("/coupons", h.Pedidos[0].RequestUri!.AbsolutePath);
        // The service adds one day to Hasta before sending it as end_date.
        Assert.Equal(hasta.AddDays(1).ToString("yyyy-MM-dd"), TiendanubeApp.Texto(enviado!["end_date"]));
        Assert.Equal("15", TiendanubeApp.Texto(enviado["value"]));
        Assert.Equal(5, dto.Cupon.Id);
        // Read back, the extra day is taken off again, so Hasta matches the date that was loaded.
        // Product 3 returns as a long, and Activo true maps to Estado "activo".
        Assert.Equal(hasta, dto.Cupon.Hasta);
        Assert.Equal([3L], dto.Cupon.Productos);
        Assert.Equal("activo", dto.Cupon.Estado);
    }
}
