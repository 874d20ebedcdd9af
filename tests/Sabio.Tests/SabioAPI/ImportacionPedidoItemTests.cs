using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Catalogo;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// El renglón del pedido desde archivo (ImportacionPedidoService.ProcesarItemAsync, como
/// /catalogo/importar-pedido-procesar-item) sobre una base de PostgreSQL armada por la herramienta de esquema:
/// un artículo con dos códigos de barras se encuentra por cualquiera de ellos y por su código, y el renglón
/// devuelve el código, la descripción y el stock del artículo; uno sin barras por su código y el de su ficha
/// (CODBAR), y un código deshabilitado (HABILITADO 'N') no encuentra nada; lo mismo en el catálogo
/// (/elementos/get) con las barras como etiqueta.
/// </summary>
[Collection("Pools de Npgsql")]
public class ImportacionPedidoItemTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Base = "sabio_test_cat_item";

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) =>
            new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + Base)
                .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    private static async Task<ArticulosService> ArmarAsync(HttpContextAccessor http, CacheService cache)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Base} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {Base} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        NpgsqlConnection.ClearAllPools();
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + Base))
        {
            await cn.OpenAsync();
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default);
            await new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk, cprstk, sigcpr)
                    VALUES ('AJP', 'Ajuste +', '+', 0, 0, 0, 0, 0, 0, 0, 0, 0, '+', 1, 0, ' ');
                INSERT INTO articulos (codigo, descri, subrub, tipmov, iva, moneda, codbar) VALUES ('A1', 'Agua mineral', 1, 0, 21, 1, NULL), ('A2', 'Gaseosa', 1, 0, 21, 1, '7790001000033');
                INSERT INTO modelobarras (id, codart, tipo, gtin, barras, habilitado) VALUES
                    (1, 'A1', 0, '07790001000029', '7790001000029', 'S'), (2, 'A1', 0, '07790001000026', '7790001000026', 'S'),
                    (3, 'A1', 0, '07790001000019', '7790001000019', 'N');
                INSERT INTO mov_articulos (nroint, compro, fecha, deposi, usuario) VALUES (1, 'AJP', '2026-01-05', 1, 0);
                INSERT INTO det_mov_articulos (numero, nroint, articu, cantid) VALUES (1, 1, 'A1', 4);", cn).ExecuteNonQueryAsync();
        }
        return new ArticulosService(null!, cache, http, new Fabrica(), new StockService(), new StockReglasService(), new PreciosService(null!, new Fabrica()), null!);
    }

    // Síncrono: el HttpContext va en un AsyncLocal, que un método async no le devuelve a quien lo llama.
    private static HttpContextAccessor Usuario() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "emp")], "test")) }
    };

    [Fact]
    public async Task El_renglon_encuentra_el_articulo_por_sus_barras_y_su_codigo_con_su_stock()
    {
        var http = Usuario();
        var cache = new CacheService(new MemoryCache(new MemoryCacheOptions()));
        var articulos = await ArmarAsync(http, cache);
        var carrito = Doble<ICarritoService>.Con(new() { ["AgregarProductosAlCarritoAsync"] = _ => Task.FromResult(new CarritoCambio(true)) });
        var servicio = new ImportacionPedidoService(null!, null!, new Fabrica(), articulos, new StockService(), new StockReglasService(), cache, carrito, http, null!);

        var renglones = new List<ItemPedidoImportadoDTO>();
        foreach (var codigo in new[] { "7790001000029", "7790001000026", "A1" })
            renglones.Add(await servicio.ProcesarItemAsync(codigo, 3, 1));

        Assert.All(renglones, r => Assert.Equal(("A1", "Agua mineral", 4m, EstadoImportacion.Agregado),
            (r.CodartEncontrado, r.Descripcion, r.StockDisponible, r.Estado)));
        Assert.Equal(EstadoImportacion.NoEncontrado, (await servicio.ProcesarItemAsync("NOEXISTE", 1, 1)).Estado);
        // Sin MODELOBARRAS (BARRAS '' y no NULL) por su código y por el CODBAR de su ficha; la barra deshabilitada, nada.
        Assert.Equal(["A2", "A2", ""], [(await servicio.ProcesarItemAsync("A2", 1, 1)).CodartEncontrado,
            (await servicio.ProcesarItemAsync("7790001000033", 1, 1)).CodartEncontrado, (await servicio.ProcesarItemAsync("7790001000019", 1, 1)).CodartEncontrado]);
    }

    [Fact]
    public async Task El_catalogo_encuentra_el_articulo_por_cualquiera_de_sus_barras_como_etiqueta()
    {
        var articulos = await ArmarAsync(Usuario(), new CacheService(new MemoryCache(new MemoryCacheOptions())));

        var hallados = new List<string>();
        foreach (var barra in new[] { "7790001000029", "7790001000026", "7790001000019" })
            hallados.Add(string.Join(",", (await articulos.ObtenerCatalogoAsync(etiqueta: barra)).ListaProductos.Select(p => p.CODART)));
        Assert.Equal(["A1", "A1", ""], hallados);
    }
}
