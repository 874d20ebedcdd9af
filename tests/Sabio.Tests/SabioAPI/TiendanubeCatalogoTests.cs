/*
 * Exercises how TiendanubeCatalogoService groups ERP articles into store products, using an
 * in-memory SQLite database made by EnsureCreated and a store answered by Tienda. ServicioAsync
 * seeds three web articles and saves a store connection under a new alias. It also wires the
 * service so that the alias comes from the HTTP context's claim. GuardarGrupoAsync records a
 * group, DesagruparAsync separates it, and CodigosErpAsync lists what the store still lacks.
 * TiendanubeVariantes reads the saved groups and separations back directly.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Tiendanube;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Tiendanube;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Tiendanube, el catálogo: los artículos del ERP que faltan subir, juntados por producto, y los grupos de
/// variantes que se graban en los atributos de los artículos y se separan.
/// </summary>
public class TiendanubeCatalogoTests
{
    /// <summary>
    /// Every context shares the open connection, so the articles seeded in ServicioAsync are what
    /// the service reads.
    /// </summary>
    private sealed class Base(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private sealed class Contexto(HttpContext http) : IHttpContextAccessor
    {
        /// <summary>
        /// The setter discards its value, so the accessor always returns the context given at
        /// construction.
        /// </summary>
        public HttpContext? HttpContext { get => http; set { } }
    }

    // La tienda con esos productos y ninguna categoría.
    private sealed class Tienda(string productos) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with 200. A path ending in /products gets the given JSON, and
        /// anything else gets an empty array.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.RequestUri!.AbsolutePath.EndsWith("/products") ? productos : "[]", Encoding.UTF8, "application/json") });
    }

    private sealed class Fabrica(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler false lets each client be disposed without disposing the shared handler,
        /// which later clients still use.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    private static async Task<(TiendanubeCatalogoService Servicio, Base Db, TiendanubeConexiones Conexiones, string Alias)> ServicioAsync(string productos = "[]")
    {
        var cn = new SqliteConnection("Data Source=:memory:");
        cn.Open();
        var db = new Base(cn);
        await using (var c = db.CreateDbContext("x"))
        {
            // Builds the whole model's schema, unlike the hand-made tables of the other tests.
            c.Database.EnsureCreated();
            // REM-R and REM-A become the Remera group's two variants, and TAZA stays single. All
            // three have Vtaweb true and Perfil 1.
            foreach (var (codigo, descri) in new[] { ("REM-R", "Remera Roja"), ("REM-A", "Remera Azul"), ("TAZA", "Taza") })
                c.Articulos.Add(new ArticulosModel { Codigo = codigo, Descri = descri, Perfil = 1, Vtaweb = true });
            await c.SaveChangesAsync();
        }
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:Llave"] = "llave-de-prueba",
            ["Settings:Tiendanube:UrlApi"] = "https://tienda.prueba/v1",
        }).Build();
        var fabrica = new Fabrica(new Tienda(productos));
        var conexiones = new TiendanubeConexiones(db, new AgendaOAuth(config, fabrica), new TiendanubeActivas());
        // A new alias per call keys both the saved connection and the context's claim, so one
        // test's connection and rules are not read by another.
        string alias = "catalogo-" + Guid.NewGuid().ToString("N");
        // The store connection must be saved before the service runs, since its calls look it up
        // by this alias.
        await conexiones.GuardarAsync(alias, new TiendanubeConexion { TiendaId = 1, Token = "t" });
        var http = new Contexto(new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", alias)], "prueba")) });
        var app = new TiendanubeApp(config, fabrica);
        var servicio = new TiendanubeCatalogoService(http, null!, db, app, conexiones, new TiendanubeMapa(app), null!, null!,
            new TiendanubeActividad(null!), new TiendanubePedidosMapa(), new CacheService(new MemoryCache(new MemoryCacheOptions())), null!);
        return (servicio, db, conexiones, alias);
    }

    /// <summary>
    /// Two variants that differ only in their Color value. The parameters let a test change either
    /// value.
    /// </summary>
    private static TiendanubeGrupoDTO Remera(string rojo = "Rojo", string azul = "Azul") => new()
    {
        Nombre = "Remera",
        Atributos = ["Color"],
        Variantes = [new() { Codigo = "REM-R", Valores = [rojo] }, new() { Codigo = "REM-A", Valores = [azul] }],
    };

    [Fact]
    public async Task Lo_que_falta_subir_junta_en_una_fila_el_grupo_grabado_y_al_separarlo_vuelven_sueltos()
    {
        var (servicio, db, conexiones, alias) = await ServicioAsync();

        var grabado = await servicio.GuardarGrupoAsync(Remera());
        var conGrupo = await servicio.CodigosErpAsync(new TiendanubeFiltroArticulosDTO());

        Assert.True(grabado.Success);
        // Hechos is 2 because both variant articles were written.
        Assert.Equal(2, grabado.Hechos);
        // El grupo entra por su primera variante que falta, y la taza va sola.
        Assert.Equal(["REM-A", "TAZA"], conGrupo.Codigos);
        await using (var c = db.CreateDbContext(alias))
        {
            // The expected order puts Azul before Rojo, whatever order the variants were given in.
            var grupo = Assert.Single(await TiendanubeVariantes.GruposAsync(c, await conexiones.LeerReglasAsync(alias), null, false, default)).Value;
            Assert.Equal("Remera", grupo.Nombre);
            Assert.Equal(["Color"], grupo.Atributos);
            Assert.Equal(["Azul", "Rojo"], grupo.Variantes.Select(v => v.Valores.Single()));
        }

        // Separating by one variant's code undoes the whole group, so both articles are written
        // again and listed on their own.
        var separado = await servicio.DesagruparAsync("REM-A", default);
        var sueltos = await servicio.CodigosErpAsync(new TiendanubeFiltroArticulosDTO());

        Assert.Equal(2, separado.Hechos);
        Assert.Equal(["REM-A", "REM-R", "TAZA"], sueltos.Codigos);
        await using (var c = db.CreateDbContext(alias))
            Assert.Equal(2, (await TiendanubeVariantes.SeparadosAsync(c, await conexiones.LeerReglasAsync(alias), default)).Count);
    }

    [Fact]
    public async Task Dos_variantes_con_los_mismos_valores_no_se_graban()
    {
        var (servicio, db, conexiones, alias) = await ServicioAsync();

        // "Rojo" and "rojo" differ only in case and are expected to count as the same values, so
        // nothing is saved.
        var dto = await servicio.GuardarGrupoAsync(Remera(azul: "rojo"));

        Assert.False(dto.Success);
        await using var c = db.CreateDbContext(alias);
        // Called here with true where the first test passes false; either way, no group may be
        // found.
        Assert.Empty(await TiendanubeVariantes.GruposAsync(c, await conexiones.LeerReglasAsync(alias), null, true, default));
    }

    [Fact]
    public async Task De_un_grupo_que_la_tienda_ya_tiene_en_parte_solo_falta_subir_lo_que_no_esta()
    {
        // The store already holds product 5 with variant REM-A.
        var (servicio, _, _, _) = await ServicioAsync("""
            [{"id":5,"name":{"es":"Remera"},"attributes":[{"es":"Color"}],"variants":[{"id":51,"sku":"REM-A","values":[{"es":"Azul"}]}]}]
            """);
        await servicio.GuardarGrupoAsync(Remera());

        var dto = await servicio.CodigosErpAsync(new TiendanubeFiltroArticulosDTO());

        // Only REM-R of the group is missing, and it appears next to TAZA.
        Assert.Equal(["REM-R", "TAZA"], dto.Codigos);
    }

    [Fact]
    public async Task Un_grupo_cuya_variante_publicada_viene_despues_da_una_sola_fila()
    {
        // This time the published variant is REM-R, the second variant in the group.
        var (servicio, _, _, _) = await ServicioAsync("""
            [{"id":5,"name":{"es":"Remera"},"attributes":[{"es":"Color"}],"variants":[{"id":51,"sku":"REM-R","values":[{"es":"Rojo"}]}]}]
            """);
        await servicio.GuardarGrupoAsync(Remera());

        var dto = await servicio.CodigosErpAsync(new TiendanubeFiltroArticulosDTO());

        // REM-A is the missing variant, and the group still yields a single row.
        Assert.Equal(["REM-A", "TAZA"], dto.Codigos);
    }
}
