/*
 * Tests the Mercado Libre listing view and the listing card's fee simulator. Publicacion is a
 * static function: it takes one listing and compares it with the ERP article linked to it, under
 * the rule that says what the ERP controls. Masivo is tested only for how it validates requests.
 * The simulator test builds the full chain: an in-memory SQLite company parameter, a stored
 * connection for the alias "demo", and an HTTP client factory whose handler computes a fixed
 * percentage fee from the query string. The simulated charges therefore follow from plain
 * arithmetic.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.MercadoLibre;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.MercadoLibre;

namespace Sabio.Tests.SabioAPI;

// Mercado Libre listings: what the listing screen marks on each one, and the price simulator of the listing card.
public class MercadoLibrePublicacionesTests
{
    [Fact]
    public void La_publicacion_marca_lo_que_no_calza_con_el_ERP_segun_lo_que_manda_y_el_neto_solo_con_el_cargo_de_su_precio()
    {
        // MLA1 is linked through the link table to ART1, and MLA2 has no link. The ERP has 5 units
        // of ART1 at 1200.
        var vinculos = new MercadoLibreVinculosCuenta();
        vinculos.PorItem["MLA1"] = ("ART1", MercadoLibreVinculo.PorTabla);
        vinculos.PorItem["MLA2"] = (null, MercadoLibreVinculo.SinVinculo);
        var publicables = new Dictionary<string, MercadoLibrePublicable> { ["ART1"] = new(1200m, 5, false) };
        var descripciones = new Dictionary<string, string> { ["ART1"] = "Taladro" };
        // The 130 charge was computed for the listing's current price of 1000, so the net is 1000
        // - 130 = 870.
        var vinculada = new MercadoLibreItemMapa { Id = "MLA1", Estado = "active", Precio = 1000m, Stock = 3, Cargo = 130m, CargoDePrecio = 1000m };
        // The stored charge of 100 belongs to a price of 900. The listing now asks 1000, so no net
        // can be worked out from it.
        var suelta = new MercadoLibreItemMapa { Id = "MLA2", Estado = "active", Precio = 1000m, Cargo = 100m, CargoDePrecio = 900m };

        // With the ERP controlling stock only, only the stock is compared: 3 on the listing
        // against 5 in the ERP. The price gap between 1000 and 1200 is not reported.
        var soloStock = MercadoLibrePublicacionesService.Publicacion(vinculada, vinculos, publicables, descripciones,
            new MercadoLibreReglasDTO { Manda = MercadoLibreManda.Stock });
        Assert.Equal(("ART1", "Taladro", 5, 1200m), (soloStock.Codart, soloStock.Articulo, soloStock.StockErp, soloStock.PrecioErp));
        Assert.Equal(870m, soloStock.Neto);
        Assert.Equal(["Stock distinto del ERP"], soloStock.Problemas);

        // When both stock and price are controlled, both mismatches are listed, stock first.
        var todo = MercadoLibrePublicacionesService.Publicacion(vinculada, vinculos, publicables, descripciones,
            new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio });
        Assert.Equal(["Stock distinto del ERP", "Precio distinto del ERP"], todo.Problemas);
        Assert.Empty(MercadoLibrePublicacionesService.Publicacion(vinculada, vinculos, publicables, descripciones,
            new MercadoLibreReglasDTO { Manda = MercadoLibreManda.Nada }).Problemas);   // sólo trae las ventas: nada que comparar

        // An unlinked listing reports only that it has no link, even under rules that would
        // compare stock and price.
        var sinVincular = MercadoLibrePublicacionesService.Publicacion(suelta, vinculos, publicables, descripciones,
            new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio });
        Assert.Null(sinVincular.Neto);                       // el cargo guardado es de otro precio
        Assert.Equal(["Sin vincular"], sinVincular.Problemas);
    }

    [Fact]
    public void Las_herramientas_masivas_piden_una_conocida_precios_positivos_y_de_a_300_por_vez()
    {
        // The request's user carries the Alias claim "demo", which the service reads as the
        // company alias.
        var http = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")], "test")) } };
        var s = new MercadoLibrePublicacionesService(http, null!, null!, null!, null!, null!, null!, null!, null!);
        MercadoLibrePrecioMasivoDTO Precio(int n, decimal precio) => new() { Id = "MLA" + n, Precio = precio };

        // Each case stops at its first failing check: an unknown tool, no ids for the stock tool,
        // a non-positive price (named by its listing id), and more than 300 prices in one request.
        Assert.Equal("Herramienta desconocida.", s.Masivo(new() { Que = "borrar", Ids = ["MLA1"] }).Error.Detail);
        Assert.Equal("Elegí al menos una publicación.", s.Masivo(new() { Que = "stock" }).Error.Detail);
        Assert.Equal("Poné el precio de MLA2.", s.Masivo(new() { Que = "precios", Precios = [Precio(1, 10m), Precio(2, 0m)] }).Error.Detail);
        Assert.Equal("De a 300 publicaciones por vez.",
            s.Masivo(new() { Que = "precios", Precios = Enumerable.Range(1, 301).Select(n => Precio(n, 10m)).ToList() }).Error.Detail);
    }

    // Mercado Libre's fees: 13 % for Clásica and 17 % for Premium, on the price asked for.
    private sealed class Tarifas : HttpMessageHandler
    {
        /// <summary>
        /// Reads price and listing_type_id from the request's query. It answers a fee of price ×
        /// percentage / 100, with 17 % for gold_pro and 13 % for anything else. For example, 1000
        /// at 13 % gives 130.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var q = HttpUtility.ParseQueryString(req.RequestUri!.Query);
            var precio = decimal.Parse(q["price"]!, CultureInfo.InvariantCulture);
            var porcentaje = q["listing_type_id"] == "gold_pro" ? 17m : 13m;
            // The triple-dollar raw string makes single braces literal JSON, and only the
            // triple-brace holes are interpolated. InvariantCulture keeps the decimal point a dot.
            var json = $$$"""{"sale_fee_amount":{{{(precio * porcentaje / 100m).ToString(CultureInfo.InvariantCulture)}}},"sale_fee_details":{"percentage_fee":{{{porcentaje}}},"fixed_fee":0}}""";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    private sealed class Clientes : IHttpClientFactory
    {
        /// <summary>
        /// Every named client gets a new HttpClient over Tarifas, so every fee request the app
        /// makes is answered by that handler.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Tarifas());
    }

    /// <summary>
    /// Every context uses the one open in-memory connection, so the PARAMETROS row and the saved
    /// connection stay visible to all the services.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task El_simulador_da_el_cargo_y_lo_que_queda_por_tipo_y_a_cuanto_publicar_para_recibir_un_monto()
    {
        using var sqlite = new SqliteConnection("Data Source=:memory:");
        sqlite.Open();
        using (var cmd = sqlite.CreateCommand())
        {
            // The PARAMETROS row MELI01 for company 1 is the only seeded data.
            cmd.CommandText = """
                CREATE TABLE PARAMETROS (EMPRES INTEGER, CODIGO TEXT, DESCRI TEXT, TIPO TEXT, CONFIG TEXT, TEXTO1 TEXT, TEXTO2 TEXT,
                    MEMO1 TEXT, MEMO2 TEXT, NUMER1 NUMERIC, NUMER2 NUMERIC, FECHA1 TEXT, FECHA2 TEXT, BOOLE1 INTEGER, BOOLE2 INTEGER,
                    PRIMARY KEY (EMPRES, CODIGO));
                INSERT INTO PARAMETROS (EMPRES, CODIGO, DESCRI) VALUES (1, 'MELI01', 'Mercado Libre');
                """;
            cmd.ExecuteNonQuery();
        }
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Settings:Llave"] = "llave-de-prueba-meli" }).Build();
        var oauth = new AgendaOAuth(config, null!);
        var fabrica = new Fabrica(sqlite);
        var conexiones = new MercadoLibreConexiones(fabrica, oauth, new MercadoLibreApp(config, new Clientes(), oauth));
        // The stored access is saved to expire six hours after now, so when the simulation runs it
        // is still valid.
        await conexiones.GuardarAsync("demo", new MercadoLibreConexion { VendedorId = 1, Acceso = "t", VenceUtc = DateTime.UtcNow.AddHours(6) });
        var http = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")], "test")) } };
        var ficha = new MercadoLibreFichaService(http, fabrica, conexiones, null!, null!, null!, null!, null!, null!);

        // The arguments are the listing id, a price of 1000, a shipping cost of 100 and a target
        // amount to receive of 870.
        var r = await ficha.SimularAsync("MLA-PRUEBA-FICHA", 1000m, 100m, 870m);

        Assert.True(r.Success);
        Assert.Equal(["Clásica", "Premium"], r.Tipos.Select(t => t.Nombre));
        Assert.Equal((130m, 770m), (r.Tipos[0].Cargo, r.Tipos[0].Recibis));   // 1000 - 130 - 100 de envío
        Assert.Equal((170m, 730m), (r.Tipos[1].Cargo, r.Tipos[1].Recibis));
        // Para recibir 870: (870 + 100) / 0,87 = 1114,94, redondeado hacia arriba de a 10 (la regla por defecto).
        Assert.Equal((1120m, 145.6m, 874.4m), (r.Tipos[0].PrecioSugerido, r.Tipos[0].CargoSugerido, r.Tipos[0].RecibisSugerido));

        // With no price given, the simulation reports failure.
        var sinPrecio = await ficha.SimularAsync("MLA-PRUEBA-FICHA", null, 0m, null);
        Assert.False(sinPrecio.Success);
    }
}
