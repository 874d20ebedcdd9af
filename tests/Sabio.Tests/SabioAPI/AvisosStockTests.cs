/*
 * Checks the pre-save stock warning against a real PostgreSQL database that is dropped and rebuilt
 * on every run. It seeds V_MOV_ART as a plain table with movements in two depots, one of them
 * belonging to the voucher being edited, and stubs the system configuration to return the
 * CLASTKNEGA parameter. ControlarStockAsync must return null while the requested quantity fits the
 * depot's stock. Once it exceeds that stock, it must return a STOCK warning that names the
 * parameter and the shortfall.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Diagnostics;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Aviso de stock antes de grabar: el faltante se mide contra el stock del depósito, sin los
/// movimientos del comprobante que se está modificando, y pide la clave de CLASTKNEGA.
/// </summary>
public class AvisosStockTests
{
    /// <summary>
    /// This is a local server. The test database is dropped with FORCE, so it must not hold
    /// anything else.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_avisosstock";

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    [Fact]
    public async Task FaltanteDelDepositoSinElComprobanteModificadoPideLaClave()
    {
        // The legacy timestamp switch lets the timestamp columns accept and return DateTime values
        // without the newer UTC checks in Npgsql.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // WITH (FORCE) drops the database even if connections from an earlier run are still
            // open.
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_avisosstock WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_avisosstock", con).ExecuteNonQuery();
        }
        // V_MOV_ART is created here as a plain table. Depot 1 has +5 and -2 (movement 7), and
        // depot 2 has +10.
        using (var db = new Fabrica().CreateDbContext("demo"))
            db.Database.ExecuteSqlRaw(@"CREATE TABLE ""V_MOV_ART"" (""ID"" int, ""DEPOSI"" smallint, ""UBICAR"" int, ""FECHA"" timestamp, ""CODART"" varchar(20), ""CANTID"" numeric, ""TIPO_MOV"" varchar(2));
                INSERT INTO ""V_MOV_ART"" VALUES (1, 1, 0, now(), 'A', 5, 'ST'), (7, 1, 0, now(), 'A', -2, 'NC'), (2, 2, 0, now(), 'A', 10, 'ST');");

        // Only GetParametrosAsync is given a handler; the other doubles receive empty handler
        // maps.
        var servicio = new AvisosPreviosGrabacionService(new Fabrica(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
            {
                ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>
                {
                    ["CLASTKNEGA"] = new() { Codigo = "CLASTKNEGA", Texto1 = "1234" },
                }),
            }),
            ContabilidadAsientosTests.Doble<IClavesAutorizacionService>.Con(new()),
            ContabilidadAsientosTests.Doble<global::SabioAPI.Services.Domain.ICuentasCorrientesService>.Con(new()),
            ContabilidadAsientosTests.Doble<global::SabioAPI.Services.Domain.ITesoreriaService>.Con(new()),
            new EventosEnLogs(null!, null!, null!));
        // AfectaStock with a "-" sign makes the voucher take stock out, which is what triggers the
        // check.
        var config = new ComprobanteConfigDTO { AfectaStock = true, SignoStock = "-" };
        var sinAvisos = new Dictionary<string, string>();

        // Depósito 1: 5 sin los -2 del pedido 7 que se modifica (el depósito 2 no cuenta).
        Assert.Null(await servicio.ControlarStockAsync("demo", "PED", config,
            [new RenglonControlStock("A", "ARTICULO A", 5m, null)], 1, 7, sinAvisos, []));
        // The arguments 1 and 7 select the depot and the voucher being edited. Movement 7 is left
        // out, so the available stock is 5 rather than 3, and asking for 6 gives a shortfall.
        var aviso = await servicio.ControlarStockAsync("demo", "PED", config,
            [new RenglonControlStock("A", "ARTICULO A", 6m, null)], 1, 7, sinAvisos, []);
        Assert.Equal("STOCK", aviso?.Codigo);
        // The warning names the parameter whose password authorizes saving despite the shortfall.
        Assert.Equal("CLASTKNEGA", aviso?.ParametroClave);
        Assert.Contains("ARTICULO A (A): pide 6, hay 5", aviso!.Mensaje);
    }
}
