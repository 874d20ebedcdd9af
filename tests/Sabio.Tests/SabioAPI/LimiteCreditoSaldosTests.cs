using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

// Credit-limit alert (AccionAvisoLimiteCredito over SaldosCtaCte.Pendientes): each customer's balance
// is the sum of its pending movements (a leftover within half a cent is settled), and a customer is
// listed from the configured share of its limit up to the limit, or beyond it with IncluirSuperados.
public class LimiteCreditoSaldosTests
{
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static async Task<AutomatizacionArmado> ArmarAsync(bool incluirSuperados)
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            cmd.CommandText = """
                CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, NUMERO INTEGER, NOMBRE TEXT, LIMCTA TEXT, HABILI INTEGER);
                CREATE TABLE V_MOVCONTABLES_1 (ASIENT INTEGER, CTACTE INTEGER);
                CREATE TABLE V_MOVCONTABLES_SALDOS (ASIENT INTEGER, SALDO TEXT);
                INSERT INTO CUENTAS VALUES (1, 101, 'ANA', '1000', 1), (2, 102, 'BETO', '1000', 1), (3, 103, 'CARLA', '1000', 1), (4, 104, 'DIEGO', '0.005', 1);
                INSERT INTO V_MOVCONTABLES_1 VALUES (10, 1), (11, 1), (20, 2), (30, 3), (40, 4);
                INSERT INTO V_MOVCONTABLES_SALDOS VALUES (10, '600'), (11, '250'), (20, '1200'), (30, '500'), (40, '0.004');
                """;
            cmd.ExecuteNonQuery();
        }
        var config = new AutomatizacionConfigDTO { Porcentaje = 80, IncluirSuperados = incluirSuperados };
        return await new AccionAvisoLimiteCredito(new Fabrica(conexion)).ArmarAsync("EMP", config, new DateTime(2026, 3, 2), false, CancellationToken.None);
    }

    [Fact]
    public async Task Lista_solo_al_cliente_entre_el_porcentaje_y_su_limite()
    {
        // ANA owes 600 + 250 = 850 of 1000; BETO is past the limit, CARLA at 50 %, and DIEGO's
        // 0.004 is a settled leftover.
        var armado = await ArmarAsync(incluirSuperados: false);
        Assert.EndsWith(": 1 cliente por pasar su límite de crédito", armado.Asunto);
        Assert.Contains(">ANA<", armado.Html);
        Assert.Contains(">850,00<", armado.Html);
    }

    [Fact]
    public async Task Con_superados_cuenta_tambien_a_los_que_pasaron_el_limite()
    {
        Assert.EndsWith(": 2 clientes en el 80 % o más de su límite (1 ya lo pasa)", (await ArmarAsync(incluirSuperados: true)).Asunto);
    }
}
