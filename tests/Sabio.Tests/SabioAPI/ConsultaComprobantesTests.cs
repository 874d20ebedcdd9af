/*
 * Runs two computations of ConsultaComprobantesService directly against a context.
 * BuscarTotalesDashboard runs over a hand-made V_COMPROBANTES_BASE table, and
 * EnriquecerRenglonesAsync runs on one detail line with the replacement-price parameter switched
 * off. BaseNueva drops and recreates the named database each time and returns a context on it.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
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

    private static Contexto BaseNueva(string nombre)
    {
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE); ", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand($"CREATE DATABASE {nombre}", con).ExecuteNonQuery();
        }
        return new Contexto(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + nombre).Options);
    }

    [Fact]
    public async Task Los_totales_restan_los_de_signo_menos_y_no_suman_los_anulados()
    {
        await using var db = BaseNueva("sabio_test_consulta_comprobantes");
        // Only the six columns the totals read; the third row has FECANU set and carries large
        // amounts, so any leak of it into the sums would show.
        db.Database.ExecuteSqlRaw(@"CREATE TABLE ""V_COMPROBANTES_BASE"" (""FECANU"" timestamp, ""SIGNO"" text, ""TOTAL"" numeric,
            ""SALDO"" numeric, ""TOTCOS"" numeric, ""TOTVTA"" numeric);
            INSERT INTO ""V_COMPROBANTES_BASE"" VALUES (NULL, '+', 100, 40, 50, 80), (NULL, '-', 30, 10, 0, 0),
            ('2026-01-02', '+', 1000, 1000, 500, 900);");
        // Every constructor dependency is null; the context is passed straight into the method
        // instead.
        var servicio = new ConsultaComprobantesService(null!, null!, null!, null!, null!, null!);

        var (cantidad, totales) = await servicio.BuscarTotalesDashboard(db, db.V_Comprobantes_Base);

        // The count includes the annulled row even though its amounts are left out.
        Assert.Equal(3, cantidad);
        // 100 − 30 = 70 for the amount and 40 − 10 = 30 for the balance; the annulled 1000 is not
        // added.
        Assert.Equal(70m, totales.MontoTotal);
        Assert.Equal(30m, totales.SaldoTotal);
        // The expected figures match 80 − 50 = 30 for the result and 30 over the cost of 50 as a
        // percentage, 60, for profitability; the minus row carries zero cost and zero sale.
        Assert.Equal(30m, totales.Resultado);
        Assert.Equal(60m, totales.Rentabilidad);
    }

    [Fact]
    public async Task Sin_precio_de_reposicion_el_renglon_toma_su_costo_y_reparte_el_monto_por_unidad()
    {
        await using var db = BaseNueva("sabio_test_consulta_renglones");
        // PRECIOREPO with BOOLE1 false is the only parameter row.
        db.Database.ExecuteSqlRaw(@"CREATE TABLE ""PARAMETROS"" (""CODIGO"" text, ""BOOLE1"" boolean);
            INSERT INTO ""PARAMETROS"" VALUES ('PRECIOREPO', FALSE);");
        var renglon = new ComprobanteDetalleRenglonDTO
            { Codigo = "A1", Cantidad = 4, Monto = 25, Pcosto = 10, PrecioReposicion = 0.5m, Divisa = null };

        await new ConsultaComprobantesService(null!, null!, null!, null!, null!, null!).EnriquecerRenglonesAsync(db, [renglon]);

        // The replacement price of 0.5 is replaced by the line's cost of 10.
        Assert.Equal(10m, renglon.PrecioReposicion);
        // 25 spread over 4 units gives 6 per unit with 1 left over; with no Divisa, the currency
        // amount is 0.
        Assert.Equal(1m, renglon.Montolineafin);
        Assert.Equal(6m, renglon.Montolinea);
        Assert.Equal(0m, renglon.MontoDivisaLinea);
    }
}
