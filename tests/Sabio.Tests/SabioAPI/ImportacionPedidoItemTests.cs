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
/// devuelve el código, la descripción y el stock del artículo.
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

    [Fact]
    public async Task El_renglon_encuentra_el_articulo_por_sus_barras_y_su_codigo_con_su_stock()
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Base} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {Base} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + Base))
        {
            await cn.OpenAsync();
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default);
            await new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk, cprstk, sigcpr)
                    VALUES ('AJP', 'Ajuste +', '+', 0, 0, 0, 0, 0, 0, 0, 0, 0, '+', 1, 0, ' ');
                INSERT INTO articulos (codigo, descri, subrub, tipmov, iva) VALUES ('A1', 'Agua mineral', 1, 0, 21), ('A2', 'Gaseosa', 1, 0, 21);
                INSERT INTO modelobarras (id, codart, tipo, gtin, barras, habilitado) VALUES
                    (1, 'A1', 0, '07790001000029', '7790001000029', 'S'), (2, 'A1', 0, '07790001000026', '7790001000026', 'S');
                INSERT INTO mov_articulos (nroint, compro, fecha, deposi, usuario) VALUES (1, 'AJP', '2026-01-05', 1, 0);
                INSERT INTO det_mov_articulos (numero, nroint, articu, cantid) VALUES (1, 1, 'A1', 4);", cn).ExecuteNonQueryAsync();
        }
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "emp")], "test")) }
        };
        var cache = new CacheService(new MemoryCache(new MemoryCacheOptions()));
        var articulos = new ArticulosService(null!, cache, http, new Fabrica(), new StockService(), new StockReglasService(), null!, null!);
        var carrito = Doble<ICarritoService>.Con(new() { ["AgregarProductosAlCarritoAsync"] = _ => Task.FromResult(new CarritoCambio(true)) });
        var servicio = new ImportacionPedidoService(null!, null!, new Fabrica(), articulos, new StockService(), new StockReglasService(), cache, carrito, http, null!);

        var renglones = new List<ItemPedidoImportadoDTO>();
        foreach (var codigo in new[] { "7790001000029", "7790001000026", "A1" })
            renglones.Add(await servicio.ProcesarItemAsync(codigo, 3, 1));

        Assert.All(renglones, r => Assert.Equal(("A1", "Agua mineral", 4m, EstadoImportacion.Agregado),
            (r.CodartEncontrado, r.Descripcion, r.StockDisponible, r.Estado)));
        Assert.Equal(EstadoImportacion.NoEncontrado, (await servicio.ProcesarItemAsync("NOEXISTE", 1, 1)).Estado);
    }
}
