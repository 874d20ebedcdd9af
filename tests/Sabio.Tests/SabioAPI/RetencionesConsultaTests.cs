/*
 * Seeds an in-memory SQLite copy of the withholdings view and its step table, then runs
 * ConsultarAsync with empty filters. The test checks which rows count and how the taxable base is
 * derived. Only row 1 (COACHI 7) has a rate step and no SUJETO step, so its base must come from
 * its withheld total.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Withholdings booked (RetencionesConsultaService) over VST_RETENCIONES and its step breakdown IMPRETOTDET9:
// only withholding vouchers (COACHI 7/8) count, and a missing SUJETO step is inferred from the total and the rate.
public class RetencionesConsultaTests
{
    /// <summary>
    /// Every alias gets a context over the single open in-memory connection.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task Sin_paso_sujeto_la_base_sale_del_total_y_la_alicuota()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Row 2 is an invoice (COACHI 5) and must not be listed. The rate is stored as text
            // with a decimal comma, "2,0".
            cmd.CommandText = """
                CREATE TABLE VST_RETENCIONES (NUMINT INTEGER, ASIENT INTEGER, COACHI INTEGER, COANIT INTEGER, COAIDI INTEGER, COAIDG INTEGER,
                    COMPRO TEXT, NROCOM TEXT, FECHA TEXT, MONTO TEXT, CONVIN TEXT, CONVRI TEXT, CONVNO TEXT, NUMTIT INTEGER, TITULA TEXT,
                    CUIT TEXT, TOTAL TEXT, DOMICI TEXT, LOCALIDA TEXT, REGGAN TEXT, CONGAN TEXT, INGBRU TEXT);
                CREATE TABLE IMPRETOTDET9 (NUMRET INTEGER, CODIGO TEXT, ORDEN INTEGER, VALOR TEXT);
                INSERT INTO VST_RETENCIONES (NUMINT, ASIENT, COACHI, COANIT, COAIDI, COAIDG, COMPRO, NROCOM, FECHA, MONTO, NUMTIT, TITULA, TOTAL)
                VALUES (1, 10, 7, 0, 0, 0, 'OPA', '0001', '2026-03-01 00:00:00', '5000', 5, 'PROVEEDOR', '30'),
                       (2, 11, 5, 0, 0, 0, 'FAC', '0002', '2026-03-02 00:00:00', '900', 5, 'PROVEEDOR', '9');
                INSERT INTO IMPRETOTDET9 VALUES (1, 'ALICUOTA', 1, '2,0');
                """;
            cmd.ExecuteNonQuery();
        }
        // Only the Alias claim is set on the user.
        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) };

        var r = await new RetencionesConsultaService(new Fabrica(conexion), new HttpContextAccessor { HttpContext = http })
            .ConsultarAsync(new RetencionesFiltrosDTO());

        var fila = Assert.Single(r.Filas);
        // Row 2 has been filtered out.
        Assert.Equal(1, fila.Numint);
        // Withheld 30 at rate 2: base 30 / 0.02.
        Assert.Equal(1500m, fila.Base);
        // TotalBruto adds up the derived bases, 1500, and not the row's MONTO of 5000.
        Assert.Equal(30m, r.TotalRetenido);
        Assert.Equal(1500m, r.TotalBruto);
    }
}
