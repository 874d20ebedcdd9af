/*
 * Checks the ARCA certificate notice. Each call builds a fresh in-memory SQLite database holding
 * one CAECERT parameter row whose FECHA2 is the expiry, then runs
 * AccionAvisoCertificado.ArmarAsync at a fixed morning time. An expiry within the horizon is
 * reported with the days left, an expiry beyond it yields no news, and an expiry already past is
 * always reported.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

// Aviso del certificado de ARCA (AccionAvisoCertificado): un solo renglón con los días que faltan
// para que venza (FECHA2 del parámetro CAECERT), sólo si vence dentro del horizonte o ya venció.
public class AvisoCertificadoArcaTests
{
    /// <summary>
    /// Every context runs on the same open in-memory connection, whatever alias is asked for.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// The run time is 9:00 on the reference day, and the expiries are at midnight.
    /// </summary>
    private static async Task<AutomatizacionArmado> ArmarAsync(string vence, int horizonte)
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // TEXTO1 holds the certificate subject. The expected HTML text is that subject with
            // its CN= and SERIALNUMBER= labels dropped.
            cmd.CommandText = "CREATE TABLE PARAMETROS (EMPRES INTEGER, CODIGO TEXT, TEXTO1 TEXT, MEMO1 TEXT, FECHA2 TEXT);"
                + "INSERT INTO PARAMETROS VALUES (1, 'CAECERT', 'CN=EMPRESA SA SERIALNUMBER=CUIT 30', NULL, $vence);";
            // The expiry is bound as a SQLite parameter instead of being spliced into the SQL.
            cmd.Parameters.AddWithValue("$vence", vence);
            cmd.ExecuteNonQuery();
        }
        var config = new AutomatizacionConfigDTO { Horizonte = horizonte };
        return await new AccionAvisoCertificado(new Fabrica(conexion)).ArmarAsync("EMP", config, new DateTime(2026, 3, 1, 9, 0, 0), false, CancellationToken.None);
    }

    [Fact]
    public async Task Avisa_los_dias_que_faltan_si_vence_dentro_del_horizonte()
    {
        // From 9:00 to midnight ten days later is less than ten full days, yet the subject says
        // 10. This shows the days are counted by calendar date, not by elapsed hours.
        var armado = await ArmarAsync("2026-03-11 00:00:00", 30);
        Assert.EndsWith(": vence en 10 días (11/03/2026)", armado.Asunto);
        Assert.Contains(">EMPRESA SA CUIT 30<", armado.Html);
        Assert.False(armado.SinNovedades);
    }

    [Fact]
    public async Task Fuera_del_horizonte_no_hay_nada_y_vencido_se_avisa_igual()
    {
        // An expiry a month away falls outside the 30-day horizon, so nothing is reported.
        Assert.True((await ArmarAsync("2026-04-01 00:00:00", 30)).SinNovedades);
        // An expiry already in the past is reported even though it is before the reference day.
        Assert.EndsWith(": venció el 28/02/2026: no se pueden pedir CAE hasta renovarlo", (await ArmarAsync("2026-02-28 00:00:00", 30)).Asunto);
    }
}
