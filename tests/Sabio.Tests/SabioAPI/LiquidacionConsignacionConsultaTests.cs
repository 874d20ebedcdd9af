/*
 * Armar builds an in-memory SQLite database with the use-case table and the two consignment views
 * as plain tables. It seeds rows that each miss one condition and returns a LiquidacionesService
 * whose contexts all share that connection. Pedido gives the sales period, an earlier start for
 * delivery notes and a commission. One test checks that only the matching sale and delivery note
 * come back for a consignment use case; the other checks that a non-consignment use case is
 * refused.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Liquidaciones;
using SabioAPI.Services;
using SabioAPI.Services.Liquidaciones;

namespace Sabio.Tests.SabioAPI;

// Consignment settlement query (LiquidacionesService.ConsultarConsigAsync): the use case's business lines
// (rubro = line + 10000), product types and period pick the consigned sales; its voucher codes pick the
// consigned delivery notes still to settle.
public class LiquidacionConsignacionConsultaTests
{
    /// <summary>
    /// All contexts reuse the one open connection, since the in-memory data lives only while that
    /// connection is open.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static LiquidacionesService Armar()
    {
        // The connection stays open after Armar returns, so the data is still there for the
        // service's queries.
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // LIQ1 is a consignment use case with Negocios=1, which maps to rubro 1 + 10000 =
            // 10001, and LIQ2 uses another form. Sales 2, 3 and 4 each miss one condition: rubro
            // 10002, a date after the period, and a zero balance. Delivery note 11 has voucher FAC
            // instead of RVF.
            cmd.CommandText = """
                CREATE TABLE USECASE (CODIGO TEXT PRIMARY KEY, FORMUL TEXT, PARAME TEXT);
                CREATE TABLE V_VENTAS_CONSIGNADAS_X_MONTO (ASIENT INTEGER, FECHA TEXT, COMPRO TEXT, NROCOM TEXT, NOMBRE TEXT,
                    NUMSUC INTEGER, REGLON INTEGER, CANTID REAL, ARTICULO TEXT, DESCRI TEXT, CODART TEXT, NETO REAL, TOTLIQ TEXT,
                    SALDO REAL, NUMRUB INTEGER, NOMRUB TEXT, IVA TEXT, TIPPRO INTEGER, CODAFI TEXT);
                CREATE TABLE V_REMITOS_CONSIGNADOS_X_MONTO_1 (NUMINT INTEGER, NOCON INTEGER, COMPRO TEXT, FECHA TEXT, NROCOM TEXT,
                    IDLINE INTEGER, TIPO TEXT, CANTID TEXT, CODART TEXT, DESCRI TEXT, PREUNI TEXT, NETO TEXT, SALLIQ TEXT,
                    NUMRUB INTEGER, IVA TEXT);
                INSERT INTO USECASE VALUES ('LIQ1', 'frmLiquiConsig', 'Negocios=1,PorIva=0'), ('LIQ2', 'frmLiquiNoConsig', '');
                INSERT INTO V_VENTAS_CONSIGNADAS_X_MONTO (ASIENT, FECHA, REGLON, CANTID, ARTICULO, NETO, SALDO, NUMRUB, TIPPRO) VALUES
                    (1, '2026-03-10 00:00:00', 1, 4, 'NOVILLO', 1000, 1000, 10001, 6),
                    (2, '2026-03-11 00:00:00', 1, 1, 'OTRO RUBRO', 500, 500, 10002, 6),
                    (3, '2026-04-20 00:00:00', 1, 1, 'FUERA DE FECHA', 500, 500, 10001, 6),
                    (4, '2026-03-12 00:00:00', 1, 1, 'SIN SALDO', 500, 0, 10001, 6);
                INSERT INTO V_REMITOS_CONSIGNADOS_X_MONTO_1 (NUMINT, COMPRO, FECHA, IDLINE, CODART, NETO, SALLIQ, NUMRUB) VALUES
                    (10, 'RVF', '2026-03-01 00:00:00', 1, 'NOVILLO', 800, 800, 10001),
                    (11, 'FAC', '2026-03-01 00:00:00', 1, 'NOVILLO', 800, 800, 10001);
                """;
            cmd.ExecuteNonQuery();
        }
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
        };
        // Only the HTTP context accessor and the factory are used; every other dependency is null.
        return new LiquidacionesService(http, new Fabrica(conexion), null!, null!, null!, null!, null!);
    }

    /// <summary>
    /// RemitosDesde starts earlier than Desde, and Comision is 10.
    /// </summary>
    private static LiquiConsigConsultaRequestDTO Pedido() => new()
    {
        Desde = new DateTime(2026, 3, 1), Hasta = new DateTime(2026, 3, 31), RemitosDesde = new DateTime(2026, 2, 1), Comision = 10
    };

    [Fact]
    public async Task Consulta_las_ventas_y_remitos_consignados_del_caso_y_del_periodo()
    {
        var r = await Armar().ConsultarConsigAsync("LIQ1", Pedido());

        Assert.True(r.Success);
        // The sale may be split in several rows once the delivery notes are applied; all are the one sale.
        Assert.NotEmpty(r.Ventas);
        // Every returned row belongs to entry 1, the one sale that meets all conditions.
        Assert.All(r.Ventas, v => Assert.Equal((1, "NOVILLO"), (v.Asient, v.Articulo)));
        // Only delivery note 10, with voucher RVF, is kept.
        Assert.Equal(10, Assert.Single(r.Remitos).Numint);
    }

    [Fact]
    public async Task Un_caso_de_uso_de_no_consignados_no_abre_la_consulta_de_consignados()
    {
        // LIQ2's form is not the consignment one, so the query is expected to fail with an error.
        var r = await Armar().ConsultarConsigAsync("LIQ2", Pedido());

        Assert.False(r.Success);
        Assert.Contains("no es una liquidación de consignados", r.Error!.Detail);
    }
}
