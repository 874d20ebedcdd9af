/*
 * Checks NoConStockDetalleService.ConsultarAsync against a database the test builds itself. The
 * views are created as plain hand-written tables so rows can be inserted straight into them, and
 * DEPOSITOS comes from the model's create script. Article A has 10 units in deposit 1 and 4 in
 * deposit 2, with 3 committed in deposit 1, so physical stock is 14 and available is 11. Of the
 * two history rows only the type 1 one is kept, and its price is converted by its rate.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Detalle de stock de un artículo: físico de V_MOV_ART, disponible = físico - comprometido (V_STKEGR),
/// y el historial del tipo pedido con el precio pasado a moneda local por la tasa.
/// </summary>
public class NoConStockDetalleTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_noconstock";

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Every context opens on the same test database, whatever alias is passed.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    [Fact]
    public async Task DisponibleEsFisicoMenosComprometidoYElHistorialConvierteLaMoneda()
    {
        // Process-wide switch, set before the first connection so timestamp columns map as the
        // seed data expects.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // WITH (FORCE) lets the drop go ahead even if an earlier run left connections open.
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_noconstock WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_noconstock", con).ExecuteNonQuery();
        }
        using (var db = new Fabrica().CreateDbContext("demo"))
        {
            // V_STKING and the two a-entregar tables are created empty, so only V_MOV_ART and
            // V_STKEGR feed the figures.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE ""V_MOV_ART"" (""ID"" int, ""DEPOSI"" smallint, ""UBICAR"" int, ""FECHA"" timestamp, ""CODART"" varchar(20), ""CANTID"" numeric, ""TIPO_MOV"" varchar(2),
                    ""CUENTA"" int, ""TIPO"" smallint, ""COMPRO"" varchar(10), ""NROCOM"" varchar(20), ""TITULA"" varchar(60), ""PREUNI"" numeric, ""TASA"" numeric, ""MONEDA"" smallint, ""DESCUE"" numeric);
                INSERT INTO ""V_MOV_ART"" VALUES (1, 1, 0, '2026-01-02', 'A', 10, 'CO', 5, 1, 'FAC', '0001000000123', 'CLIENTE', 1000, 800, 2, 0),
                    (2, 2, 0, '2026-01-03', 'A', 4, 'NC', 5, 3, 'REM', '0001000000124', 'CLIENTE', 50, 1, 1, 0);
                CREATE TABLE ""V_STKEGR"" (""CODART"" varchar(20), ""DEPOSI"" smallint, ""FECHA"" timestamp, ""ASIENT"" int, ""REGLON"" int, ""SALDO"" numeric, ""TIPO_MOV"" varchar(2));
                INSERT INTO ""V_STKEGR"" VALUES ('A', 1, '2026-01-02', 1, 1, 3, 'NC');
                CREATE TABLE ""V_STKING"" (""CODART"" varchar(20), ""DEPOSI"" smallint, ""FECHA"" timestamp, ""ASIENT"" int, ""REGLON"" int, ""SALDO"" numeric, ""TIPO_MOV"" varchar(2));
                CREATE TABLE ""V_MOVEGRESAR_A_ENTREGAR"" (""ARTIC"" varchar(20), ""DEPNRO"" smallint, ""TIPREC"" varchar(1), ""COMPRO"" varchar(10), ""NROCOM"" varchar(20), ""FECHA"" timestamp, ""NOMBRE"" varchar(60), ""SALDO"" int);
                CREATE TABLE ""V_MOVINGRESAR_A_ENTREGAR"" (""ARTIC"" varchar(20), ""DEPNRO"" smallint, ""TIPREST"" varchar(1), ""COMPRO"" varchar(10), ""NROCOM"" varchar(20), ""FECHA"" timestamp, ""NOMBRE"" varchar(60), ""SALDO"" int);
                CREATE TABLE ""ARTICULOS"" (""CODIGO"" varchar(20), ""OBSERV"" text);");
            // DEPOSITOS se lee entero: su tabla sale del modelo, con las columnas que no se cargan en null.
            db.Database.ExecuteSqlRaw(db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim())
                .First(x => x.StartsWith("CREATE TABLE \"DEPOSITOS\" ")).Replace("NOT NULL", "").Replace("{", "{{").Replace("}", "}}"));
            // Names for deposits 1 and 2, which PorDeposito is expected to list as CENTRAL then
            // NORTE.
            db.Depositos.AddRange(new DepositosModel { Numero = 1, Nombre = "CENTRAL" }, new DepositosModel { Numero = 2, Nombre = "NORTE" });
            db.SaveChanges();
        }

        var http = new Microsoft.AspNetCore.Http.HttpContextAccessor
        {
            HttpContext = new Microsoft.AspNetCore.Http.DefaultHttpContext
            {
                User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity([new System.Security.Claims.Claim("Alias", "DEMO")]))
            }
        };
        // The code has spaces around it, yet the result matches article A's rows, so the lookup
        // works on the trimmed code.
        var detalle = await new NoConStockDetalleService(new Fabrica(), http, new StockReglasService()).ConsultarAsync(" A ");

        // 10 units from deposit 1 plus 4 from deposit 2.
        Assert.Equal(14m, detalle!.StockFisico);
        // 14 physical minus the 3 committed in V_STKEGR.
        Assert.Equal(11m, detalle.StockDisponible);
        Assert.Equal(["CENTRAL", "NORTE"], detalle.PorDeposito.Select(d => d.NombreDeposito));
        // Solo el tipo 1: 1000 en moneda 2 a tasa 800 da 1,25.
        var linea = Assert.Single(detalle.Historial);
        Assert.Equal(1.25m, linea.NetoUnitario);
    }
}
