/*
 * Creates a fresh PostgreSQL database for each test from the schema tool's plan and its view
 * library, seeds two invoices, and checks what the comprobantes and estadisticas services read
 * back through a context factory. BaseAsync owns setup and returns the factory. Each test passes
 * extra SQL that runs in the same batch, after the shared seed. The services get the real factory
 * and a fake user, and every other dependency is a double from ContabilidadAsientosTests. The
 * shared collection stops these database-creating classes from running in parallel with each
 * other.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Los comprobantes contables (MOVCONTABLES) en las vistas de la biblioteca, sobre una base armada por la herramienta
/// de esquema: V_COMPROBANTES_BASE da su saldo y su aplicación (la consulta y el control de anulación), y
/// V_ESTADISMOV_1 sus renglones (DETMOVCONTABLES) para las estadísticas.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasComprobantesContablesTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// The alias is ignored; every call opens a new context on the named database, with
    /// SabioModelCustomizer in place of the default model customizer.
    /// </summary>
    internal sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>()
            .UseNpgsql(Servidor + ";Database=" + nombre).ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    /// <summary>
    /// Each read of the property builds a new accessor whose user carries only an Alias claim of
    /// test.
    /// </summary>
    internal static IHttpContextAccessor Usuario => new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "test")], "test")) }
    };

    // Dos facturas (FAA) de los clientes 1 y 2 como las graba la factura: asiento, cabecera, renglones y vendedor.
    internal static async Task<Fabrica> BaseAsync(string nombre, string sql)
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // template0 is needed to choose an encoding and collation other than the server
            // default; C collation orders text by bytes.
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre);
        await cn.OpenAsync();
        // Plans the changes from EsquemaPostgres.Armar against the new database and applies them,
        // then applies the view library, whose result must be empty before seeding.
        await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
        Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
        // The replica role skips triggers, foreign-key checks included, so rows go in without the
        // code tables they point to. Invoice 9001 nets 3 x 100 + 2 x 250 = 800 plus 168 tax, for
        // 968; 9002 nets 5 x 100 + 250 = 750 plus 157.5, for 907.5.
        await new NpgsqlCommand(@"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('FAA', 'Factura A', '+', 1, 1, 2, 1, 1, 1, 1, 0, 1, '-', 1), ('REC', 'Recibo', '-', 4, 1, 2, 1, 1, 1, 1, 0, 3, '+', 0);
            INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (1, 1, 'Cliente Uno', 1, 1, 0), (2, 1, 'Cliente Dos', 1, 1, 0);
            INSERT INTO asientos (numero, fecha, concep, asidep, deposi, respon, unineg, presup, compro) VALUES
                (9001, '2026-12-01', 'FAA 0001-00000101', 1, 1, 1, 1, 0, 'FAA'), (9002, '2026-12-05', 'FAA 0001-00000102', 1, 1, 1, 1, 0, 'FAA');
            INSERT INTO movcontables (asient, unineg, fecha, fecven, compro, nrocom, ctacte, numtit, forpag, moneda, lispre, tasa, neto1, alicu1, iva1, total) VALUES
                (9001, 1, '2026-12-01', '2026-12-31', 'FAA', '000100000101A', 1, 1, 2, 1, 1, 1, 800, 21, 168, 968),
                (9002, 1, '2026-12-05', '2027-01-04', 'FAA', '000100000102A', 2, 2, 2, 1, 1, 1, 750, 21, 157.5, 907.5);
            INSERT INTO detmovcontables (asient, reglon, cantid, codart, descri, preuni, iva, lispre, ubicar, afestk, deposi, cprstk, descpr) VALUES
                (9001, 1, 3, 'A001', 'Articulo A001', 100, 21, 1, 1, 1, 1, 0, 0), (9001, 2, 2, 'A002', 'Articulo A002', 250, 21, 1, 1, 1, 1, 0, 0),
                (9002, 1, 5, 'A001', 'Articulo A001', 100, 21, 1, 1, 1, 1, 0, 0), (9002, 2, 1, 'A002', 'Articulo A002', 250, 21, 1, 1, 1, 1, 0, 0);
            INSERT INTO movventas (asient, vended) VALUES (9001, 1), (9002, 1);" + sql, cn).ExecuteNonQueryAsync();
        return new Fabrica(nombre);
    }

    [Fact]
    public async Task Una_factura_con_un_recibo_aplicado_queda_pendiente_por_su_saldo_y_no_se_anula()
    {
        // Adds receipt 9003 for client 1 and applies 500 of it to invoice 9001 through
        // DETAPLICACIONES.
        var fabrica = await BaseAsync("sabio_test_comp_saldo", @"
            INSERT INTO asientos (numero, fecha, concep, asidep, deposi, respon, unineg, presup, compro) VALUES (9003, '2026-12-10', 'REC', 1, 1, 1, 1, 0, 'REC');
            INSERT INTO movcontables (asient, unineg, fecha, fecven, compro, nrocom, ctacte, numtit, forpag, moneda, lispre, tasa, total) VALUES
                (9003, 1, '2026-12-10', '2026-12-10', 'REC', '000100000050X', 1, 1, 1, 1, 1, 1, 500);
            INSERT INTO detaplicaciones (origen, destin, monto) VALUES (9003, 9001, 500);");
        var consulta = new ConsultaComprobantesService(fabrica, Usuario, ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()),
            new PkSequenceService(), ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), new CacheService(new MemoryCache(new MemoryCacheOptions())));
        // Only the permission check and the parameter lookup are given answers here: true and an
        // empty dictionary.
        var acciones = new ConsultaComprobantesAccionesService(fabrica, Usuario,
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
            {
                ["TienePermisoAsync"] = _ => Task.FromResult(true),
                ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>()),
            }),
            ContabilidadAsientosTests.Doble<IComprobantesBorradoCascadaService>.Con(new()),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
            ContabilidadAsientosTests.Doble<IReportesConDbContextService>.Con(new()),
            ContabilidadAsientosTests.Doble<ICaeWslspAjusteService>.Con(new()),
            ContabilidadAsientosTests.Doble<ITrazabilidadComprobantesService>.Con(new()),
            ContabilidadAsientosTests.Doble<IArchivoTemporalService>.Con(new()));

        // Saldos = 1 asks for what is still pending. 9001 is expected at 968 - 500 = 468 and 9002
        // at its full 907.5, listed with 9002 first.
        var pendientes = await consulta.ConsultarAsync(new ConsultaComprobantesFiltrosDTO
        {
            FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 12, 31), TablaGrupo = 1, Saldos = 1, Pagina = 1, PageSize = 20,
        }, "test");
        // 9001 has an application on it, so the cancel request is expected to fail with the
        // message checked below.
        var anular = await acciones.AnularRecuperarAsync(new ConsultaComprobanteAccionRequestDTO { Anular = true, Asient = 9001, Tabla = "MOVCONTABLES" });

        Assert.True(pendientes.Success);
        Assert.Equal([(9002, 907.5m), (9001, 468m)], pendientes.Items.Select(i => (i.Asient, i.Saldo)));
        Assert.False(anular.Success);
        Assert.Equal("No se puede anular un comprobante ya aplicado.", anular.Mensaje);
    }

    [Fact]
    public async Task Las_estadisticas_de_facturas_muestran_sus_renglones_por_cliente_y_por_articulo()
    {
        // Only the shared seed is used; the empty string adds no rows.
        var servicio = new EstadisticasMovService(await BaseAsync("sabio_test_comp_estadisticas", ""), Usuario);

        var clientes = await servicio.ConsultarAsync(new EstadisticasMovConsultaRequestDTO { Dimension = EstadisticasMovDimension.Clientes });
        var articulos = await servicio.ObtenerTopArticulosVendidosAsync(null, 5);

        Assert.True(clientes.Success, clientes.Error?.Detail);
        // Client totals include tax: client 1 is 800 x 1.21 = 968 and client 2 is 750 x 1.21 =
        // 907.5.
        Assert.Equal([("1", 968m), ("2", 907.5m)], clientes.FilasTotalizado.Select(f => (f.Numero, f.Total)));
        // A001 sells 3 + 5 units at 100, so 800 x 1.21 = 968; A002 sells 2 + 1 units at 250, so
        // 750 x 1.21 = 907.5.
        Assert.Equal([("A001", 968m), ("A002", 907.5m)], articulos.FilasTotalizado.Select(f => (f.Numero, f.Total)));
    }
}
