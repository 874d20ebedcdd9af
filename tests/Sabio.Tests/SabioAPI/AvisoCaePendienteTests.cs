/*
 * Checks that the pending-CAE notice lists only recent electronic vouchers that are still waiting.
 * It seeds an in-memory SQLite database with COMPROBANTES and MOVCONTABLES, then runs
 * AccionAvisoCaePendiente.ArmarAsync at a fixed reference day with a seven-day horizon. Each
 * seeded row breaks exactly one condition except the first, so the subject must count one voucher
 * and the HTML must name that row's holder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

// Aviso de CAE pendiente (AccionAvisoCaePendiente): lista los comprobantes electrónicos (tipo 1/2,
// libro de IVA 1/2) de los últimos días cuyo NROCAE sigue en «Pendiente», sin los anulados.
public class AvisoCaePendienteTests
{
    /// <summary>
    /// The alias is ignored and every context reuses the one open connection. An in-memory SQLite
    /// database lives only while that connection is open, so a new connection would see an empty
    /// database.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task Lista_solo_los_electronicos_recientes_sin_CAE_y_no_anulados()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        // The connection stays open until the end of the test, which keeps the seeded data alive
        // through ArmarAsync.
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Row 1 qualifies. Row 2 already has a CAE, row 3 has FECANU set, row 4's voucher type
            // is 3 and row 5's has LIBIVA 0. Row 6 is older than the horizon, which leaves only
            // row 1.
            cmd.CommandText = """
                CREATE TABLE COMPROBANTES (CODIGO TEXT, TIPO INTEGER, LIBIVA INTEGER);
                CREATE TABLE MOVCONTABLES (ASIENT INTEGER PRIMARY KEY, FECHA TEXT, COMPRO TEXT, NROCOM TEXT, TITULA TEXT, TOTAL TEXT, NROCAE TEXT, FECANU TEXT);
                INSERT INTO COMPROBANTES VALUES ('FA', 1, 1), ('RE', 3, 1), ('FM', 1, 0);
                INSERT INTO MOVCONTABLES VALUES
                  (1, '2026-02-25 00:00:00', 'FA', '0001-00000010', 'ANA', '1210', 'Pendiente', NULL),
                  (2, '2026-02-26 00:00:00', 'FA', '0001-00000011', 'BETO', '500', '71234567890123', NULL),
                  (3, '2026-02-26 00:00:00', 'FA', '0001-00000012', 'CARLA', '300', 'Pendiente', '2026-02-27 00:00:00'),
                  (4, '2026-02-26 00:00:00', 'RE', '0001-00000013', 'DIEGO', '300', 'Pendiente', NULL),
                  (5, '2026-02-26 00:00:00', 'FM', '0001-00000014', 'EVA', '300', 'Pendiente', NULL),
                  (6, '2026-01-10 00:00:00', 'FA', '0001-00000009', 'FEDE', '300', 'Pendiente', NULL);
                """;
            cmd.ExecuteNonQuery();
        }
        // Horizonte sets how many days back from the reference day are searched.
        var config = new AutomatizacionConfigDTO { Horizonte = 7 };
        var armado = await new AccionAvisoCaePendiente(new Fabrica(conexion)).ArmarAsync("EMP", config, new DateTime(2026, 3, 1), false, CancellationToken.None);

        // Only the end of the subject is fixed here. The oldest date shown is row 1's, because it
        // is the only row left.
        Assert.EndsWith(": 1 comprobante espera el CAE (el más viejo es del 25/02)", armado.Asunto);
        Assert.Contains(">ANA<", armado.Html);
    }
}
