/*
 * Checks on a real PostgreSQL server that PkSequenceService takes the next LOGS key from a
 * database sequence and does not compute it from existing rows. The test drops and recreates a
 * scratch database and creates only the sequence. It then asks for two keys in a row. No LOGS
 * table exists, so the numbers can only come from the sequence.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// LOGS rows (the users' actions the event log writes) are numbered from the GEN_LOG generator.
public class LogsNumeracionTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    [Fact]
    public async Task El_numero_de_LOGS_sale_de_su_generador()
    {
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // FORCE ends other sessions on the scratch database so the drop cannot be blocked by a
            // leftover connection.
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_logs_gen WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_logs_gen", con).ExecuteNonQuery();
        }
        using var db = new Contexto(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=sabio_test_logs_gen").Options);
        // The name is unquoted, so PostgreSQL stores it in lower case. The sequence starts at 41
        // so the expected values cannot be confused with a default start of 1.
        db.Database.ExecuteSqlRaw("CREATE SEQUENCE gen_log START 41");

        // Two calls giving 41 then 42 show that each call consumes one value from the sequence.
        Assert.Equal(41, await new PkSequenceService().GetNextAsync<LogsModel>(db));
        Assert.Equal(42, await new PkSequenceService().GetNextAsync<LogsModel>(db));
    }
}
