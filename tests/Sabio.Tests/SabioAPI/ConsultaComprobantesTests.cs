using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Totales de la consulta de comprobantes (BuscarTotalesDashboard) sobre PostgreSQL: cubren todo el
/// conjunto filtrado, con el signo de cada comprobante y sin los anulados en los montos.
/// </summary>
public class ConsultaComprobantesTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    [Fact]
    public async Task Los_totales_restan_los_de_signo_menos_y_no_suman_los_anulados()
    {
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_consulta_comprobantes WITH (FORCE); ", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_consulta_comprobantes", con).ExecuteNonQuery();
        }
        await using var db = new Contexto(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=sabio_test_consulta_comprobantes").Options);
        db.Database.ExecuteSqlRaw(@"CREATE TABLE ""V_COMPROBANTES_BASE"" (""FECANU"" timestamp, ""SIGNO"" text, ""TOTAL"" numeric,
            ""SALDO"" numeric, ""TOTCOS"" numeric, ""TOTVTA"" numeric);
            INSERT INTO ""V_COMPROBANTES_BASE"" VALUES (NULL, '+', 100, 40, 50, 80), (NULL, '-', 30, 10, 0, 0),
            ('2026-01-02', '+', 1000, 1000, 500, 900);");
        var servicio = new ConsultaComprobantesService(null!, null!, null!, null!, null!, null!);

        var (cantidad, totales) = await servicio.BuscarTotalesDashboard(db, db.V_Comprobantes_Base);

        Assert.Equal(3, cantidad);
        Assert.Equal(70m, totales.MontoTotal);
        Assert.Equal(30m, totales.SaldoTotal);
        Assert.Equal(30m, totales.Resultado);
        Assert.Equal(60m, totales.Rentabilidad);
    }
}
