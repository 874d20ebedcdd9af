using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// El autoasiento grabado conserva el orden de sus renglones, y los totales de la conciliación bancaria
// dan el saldo con el signo del libro banco (créditos menos débitos), sobre una base de la herramienta de esquema.
[Collection("Pools de Npgsql")]
public class AutoasientoOrdenConciliacionTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    internal static async Task<ISabioDbContextFactory> BaseAsync(string nombre, string datos = "SELECT 1")
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {nombre}", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            await new NpgsqlCommand(datos, cn).ExecuteNonQueryAsync();
        }
        return new Fabrica(nombre);
    }

    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + nombre)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    internal static HttpContextAccessor ConAlias() =>
        new() { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } };

    [Fact]
    public async Task El_autoasiento_grabado_se_lee_con_el_orden_de_sus_renglones()
    {
        var servicio = new ComprobantesAdminService(await BaseAsync("sabio_test_vouch_autoasiento", @"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0);
            INSERT INTO unidadnegocio (numero, nombre, empres, ctacos) VALUES (1, 'Central', 1, '1301');
            INSERT INTO centros_costo (numero, nombre, unineg, cuenta) VALUES (1, 'General', 1, 1);
            INSERT INTO imputaciones (numero, nombre) VALUES (4, 'Neto'), (5, 'IVA'), (6, 'Total');
            INSERT INTO plancuentas (cuenta, descri) VALUES ('1301', 'Deudores'), ('4101', 'Ventas'), ('2201', 'IVA');"), ConAlias(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) }),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()));

        var r = await servicio.GrabarAutoasientosAsync(new AutoasientoSaveDTO
        {
            Compro = "FAA", Unineg = 1, Items =
            [
                new() { Codimp = 6, Tipo = "D", Cuenta = "1301", Cencos = 1, Debe = true, Orden = 1 },
                new() { Codimp = 4, Tipo = "H", Cuenta = "4101", Cencos = 1, Haber = true, Orden = 2 },
                new() { Codimp = 5, Tipo = "H", Cuenta = "2201", Cencos = 1, Haber = true, Orden = 3 }
            ]
        });

        Assert.True(r.Success);
        var leidos = await servicio.ListarAutoasientosAsync("FAA", 1);
        Assert.Equal([(6, 1), (4, 2), (5, 3)], leidos.OrderBy(i => i.Orden).Select(i => ((int)i.Codimp, (int)i.Orden)));
    }

    [Fact]
    public async Task Los_totales_de_la_conciliacion_dan_creditos_menos_debitos_como_el_libro_banco()
    {
        var servicio = new ConciliacionBancariaService(ConAlias(), await BaseAsync("sabio_test_vouch_conciliacion"),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
            {
                ["CheckPermisosAsync"] = _ => Task.FromResult(new Dictionary<string, bool>()),
                ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, global::SabioDbContext.ParametrosModel>())
            }),
            ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()), ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

        var r = await servicio.CalcularTotalesAsync(new ConciliacionTotalesRequestDTO
        {
            CuentaBancaria = 1,
            Filas = [new() { Concil = true, Debe = 150 }, new() { Concil = false, Haber = 250 }]
        });

        Assert.Equal((-150m, 250m), (r.ConciliadosAhora.Saldo, r.NoConciliados.Saldo));
        Assert.Equal((2, 150m, 250m, 100m), (r.TotalGeneral.Cantidad, r.TotalGeneral.Debitos, r.TotalGeneral.Creditos, r.TotalGeneral.Saldo));
    }
}
