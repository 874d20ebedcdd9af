/*
 * Loads seven rows into a lone V_ESTADISMOV_1 table on a throwaway PostgreSQL database. It then
 * checks EstadisticasMovService's grouping, ranking, month columns, detail and top-articles
 * queries against them. The fixture is built once per class, Fabrica hands out fresh contexts on
 * it for any alias, and the tests only read.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioAPI.Services;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Movement statistics over V_ESTADISMOV_1 on PostgreSQL: grouping by dimension, ranking, the
// budget/ledger defaults and credit notes in the top-articles ranking.
public class EstadisticasMovTests : IClassFixture<EstadisticasMovTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_estadisticas_mov";

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_estadisticas_mov WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_estadisticas_mov", con).ExecuteNonQuery();
            }
            using var db = Nuevo();
            // Only the V_ESTADISMOV_1 statement from the EF create script runs; Single fails the
            // setup if it is missing or appears twice, and braces are doubled for ExecuteSqlRaw.
            var crear = db.Database.GenerateCreateScript().Split(";\n").Select(s => s.Trim()).Single(s => s.StartsWith("CREATE TABLE \"V_ESTADISMOV_1\" "));
            db.Database.ExecuteSqlRaw(crear.Replace("{", "{{").Replace("}", "}}"));
            // Every NOT NULL column of that table is relaxed, keys included, so the insert can
            // name just the columns the queries read.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT column_name FROM information_schema.columns WHERE table_name = 'V_ESTADISMOV_1' AND is_nullable = 'NO' LOOP
                    EXECUTE format('ALTER TABLE ""V_ESTADISMOV_1"" ALTER COLUMN %I DROP NOT NULL', c.column_name);
                END LOOP; END $$;");
            // ALFA: two lines of invoice 1 (1000 + 500, cost 1000) and invoice 2 (300); BETA: 400;
            // GAMA: 900 and a credit note of 950 on A3; a budget line of 5000 for BETA is left out.
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""V_ESTADISMOV_1""
                (""ASIENT"", ""NUMCTA"", ""NOMCTA"", ""NOMPRO"", ""CODART"", ""DESART"", ""CODCOM"", ""SIGNO"", ""CANTID"", ""NETO"", ""TOTAL"", ""TOTCOS"", ""FECHA"", ""TABLA"", ""PRESUP"", ""NUMSUC"", ""NUMPRO"", ""NUMMON"") VALUES
                (1, 10, 'ALFA', 'P', 'A1', 'UNO', 'FA', '+', 2, 800, 1000, 600, '2024-03-05', 'MOVCONTABLES', 0, 1, 1, 1),
                (1, 10, 'ALFA', 'P', 'A2', 'DOS', 'FA', '+', 1, 400, 500, 400, '2024-03-05', 'MOVCONTABLES', 0, 1, 1, 1),
                (2, 10, 'ALFA', 'P', 'A1', 'UNO', 'FA', '+', 1, 250, 300, 200, '2024-04-02', 'MOVCONTABLES', 0, 1, 1, 1),
                (3, 20, 'BETA', 'P', 'A2', 'DOS', 'FA', '+', 3, 330, 400, 300, '2024-04-10', 'MOVCONTABLES', 0, 1, 1, 1),
                (4, 30, 'GAMA', 'P', 'A3', 'TRES', 'FA', '+', 9, 750, 900, 700, '2024-04-11', 'MOVCONTABLES', 0, 1, 1, 1),
                (5, 30, 'GAMA', 'P', 'A3', 'TRES', 'NC', '-', 9, 790, 950, 700, '2024-04-12', 'MOVCONTABLES', 0, 1, 1, 1),
                (6, 20, 'BETA', 'P', 'A2', 'DOS', 'PR', '+', 1, 4000, 5000, 10, '2024-04-12', 'MOVCONTABLES', 1, 1, 1, 1)");
            // Fills the columns the insert left out with the same value on every row, so no row is
            // null there.
            db.Database.ExecuteSqlRaw(@"UPDATE ""V_ESTADISMOV_1"" SET ""TIPCOM"" = 1, ""UNINEG"" = 0, ""DESCUE"" = 0, ""TURCAJ"" = 0, ""TIPPRO"" = 0");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    public EstadisticasMovTests(Base _) { }

    /// <summary>
    /// This service needs only a context factory and an Alias claim of test.
    /// </summary>
    private static EstadisticasMovService Servicio() => new(new Fabrica(),
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } });

    [Fact]
    public async Task Consultar_PorCliente_AgrupaCuentaComprobantesYPorcentaje()
    {
        // Totals use TOTAL and add credit notes as they come: ALFA 1000 + 500 + 300 = 1800 over
        // asients 1 and 2, GAMA 900 + 950 = 1850, BETA 400, 4050 in all. ALFA's share is 1800 /
        // 4050 = 44.44%.
        var r = await Servicio().ConsultarAsync(new EstadisticasMovConsultaRequestDTO { Dimension = EstadisticasMovDimension.Clientes, MostrarPorcentaje = true });

        Assert.True(r.Success);
        // The budget line (PRESUP 1) stays out by default; ALFA's invoice 1 counts once.
        Assert.Equal(new[] { ("10", 2, 1800m, 44.44m), ("30", 2, 1850m, 45.68m), ("20", 1, 400m, 9.88m) }.OrderByDescending(f => f.Item3),
            r.FilasTotalizado.Select(f => (f.Numero, f.CanCom, f.Total, f.Porcen!.Value)));
        Assert.Equal(4050m, r.Totales.MontoTotal);
    }

    [Fact]
    public async Task Consultar_Ultimos_TomaLosMenoresConNetoYCosto()
    {
        // With the net metric ALFA sums 800 + 400 + 250 = 1450 and GAMA 750 + 790 = 1540, so the
        // single row from the bottom is BETA.
        var r = await Servicio().ConsultarAsync(new EstadisticasMovConsultaRequestDTO
        {
            Dimension = EstadisticasMovDimension.Clientes,
            ValorMetrica = EstadisticasMovValorMetrica.VentaNetaConIva,
            ModoFilas = EstadisticasMovModoFilas.Ultimos,
            CantidadFilas = 1
        });

        // BETA is the lowest: neto 330, cost 300.
        var fila = Assert.Single(r.FilasTotalizado);
        Assert.Equal(("20", 330m, 300m), (fila.Numero, fila.Total, fila.TotCos!.Value));
    }

    [Fact]
    public async Task Consultar_Mensualizado_ColumnasPorMes()
    {
        // Month columns are named P_ plus the year and two-digit month, and appear only for months
        // that have rows: March and April 2024.
        var r = await Servicio().ConsultarAsync(new EstadisticasMovConsultaRequestDTO { Dimension = EstadisticasMovDimension.Articulos, ModoColumnas = EstadisticasMovModoColumnas.Mensualizado });

        Assert.Equal(new[] { "P_2024_03", "P_2024_04" }, r.ColumnasMes);
        // A1 has 1000 in March (asient 1) and 300 in April (asient 2); its row total is their sum.
        var a1 = r.FilasMensualizado.Single(f => f.Numero == "A1");
        Assert.Equal((1000m, 300m, 1300m), (a1.ValoresPorMes["P_2024_03"], a1.ValoresPorMes["P_2024_04"], a1.Total));
    }

    [Fact]
    public async Task Detalle_DeUnaCuentaYMes_ListaSusLineas()
    {
        // Account 10 in April 2024 has only asient 2; its March lines stay out.
        var r = await Servicio().ConsultarDetalleAsync(new EstadisticasMovDetalleRequestDTO { Dimension = EstadisticasMovDimension.Clientes, Id = "10", Anio = 2024, Mes = 4 });

        Assert.True(r.Success, r.Error?.Detail);
        var item = Assert.Single(r.Items);
        Assert.Equal((2, "FA", 300m), (item.Asient, item.CodCom, item.Total));
    }

    [Fact]
    public async Task TopArticulos_RestandoNotasCredito_SacaLosQueQuedanEnCero()
    {
        // With credit notes subtracted, A3 ends at 900 - 950 and drops out. A1 is 1000 + 300 and
        // A2 is 500 + 400, with the budget line again excluded.
        var r = await Servicio().ObtenerTopArticulosVendidosAsync(null, restarNotasCredito: true);

        Assert.Equal(new[] { ("A1", 1300m), ("A2", 900m) }, r.FilasTotalizado.Select(f => (f.Numero, f.Total)));
    }
}
