/*
 * Checks SQLPostgreSQL against a live PostgreSQL server: named parameters, transactions that roll
 * back or commit, parameter import, literals left untouched, and the static conversion of Firebird
 * syntax. Each fact opens its own connection through Abrir and disposes it.
 */
using System.Data;
using UtilData.SQL;

namespace Sabio.Tests.UtilData;

/// <summary>
/// Corre contra el PostgreSQL que .ci/run instala y arranca (SABIO_PG_HOST, usuario y clave postgres).
/// </summary>
public class SQLPostgreSQLTests
{
    private static SQLPostgreSQL Abrir()
    {
        var motor = new SQLPostgreSQL();
        string host = Environment.GetEnvironmentVariable("SABIO_PG_HOST") ?? "127.0.0.1";
        // Connects to the postgres database as user postgres; only the host is taken from the
        // environment.
        motor.AbrirConexion(motor.GetConnectionString(host, "postgres", "postgres", "postgres"));
        return motor;
    }

    [Fact]
    public void Consulta_con_parametros_y_transaccion_que_se_deshace_o_se_graba()
    {
        using var motor = Abrir();
        // An eight-character suffix from a new Guid keeps repeated runs from colliding on the
        // table name; the finally block drops the table.
        string tabla = "prueba_" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(motor.Execute($"CREATE TABLE {tabla} (codigo int, nombre varchar(20))"));
        try
        {
            motor.InicioTransaccion();
            motor.AddParameter("@codigo", 1);
            motor.AddParameter("@nombre", "deshecho");
            Assert.True(motor.Execute($"INSERT INTO {tabla} VALUES (@codigo, @nombre)"));
            // The rolled-back insert must leave the table with 0 rows.
            motor.RollbackTransaccion();
            Assert.Equal(0, motor.GetNumber($"SELECT count(*) FROM {tabla}"));

            motor.InicioTransaccion();
            motor.AddParameter("@codigo", 2);
            motor.AddParameter("@nombre", "grabado");
            Assert.True(motor.Execute($"INSERT INTO {tabla} VALUES (@codigo, @nombre)"));
            motor.FinTransaccion();
            // Clears the bound parameters after the commit, so the select below runs without them.
            motor.ClearAllParameters();

            var filas = new DataTable();
            motor.Query($"SELECT codigo, nombre FROM {tabla}", filas);
            Assert.Single(filas.Rows);
            Assert.Equal("grabado", filas.Rows[0]["nombre"]);
        }
        finally
        {
            // Clears again in case a failed assertion left parameters bound before the drop.
            motor.ClearAllParameters();
            motor.Execute($"DROP TABLE {tabla}");
        }
    }

    [Fact]
    public void ImportParameters_deja_como_texto_un_apellido_que_termina_en_Z()
    {
        using var motor = Abrir();
        // Keys are given without "@" but the query refers to @nombre; a count of 1 shows
        // "GONZALEZ" was bound as that exact text.
        motor.ImportParameters(new Dictionary<string, object> { { "nombre", "GONZALEZ" } });
        Assert.Equal(1, motor.GetNumber("SELECT count(*) FROM (SELECT CAST('GONZALEZ' AS varchar(20)) AS n) t WHERE n = @nombre"));
        motor.ClearAllParameters();
    }

    [Fact]
    public void ExecuteScalar_deja_los_literales_de_texto_y_CURRENT_TIMESTAMP()
    {
        using var motor = Abrir();
        // The quoted 'A' and CURRENT_TIMESTAMP must reach the server unchanged for the row to
        // count.
        Assert.Equal(1, motor.GetNumber("SELECT count(*) FROM (SELECT CAST('A' AS varchar(5)) AS t) x WHERE t = 'A' AND CURRENT_TIMESTAMP IS NOT NULL"));
    }

    [Theory]
    [InlineData("SELECT FIRST 10 SKIP 20 codigo FROM cuentas", "SELECT\ncodigo FROM cuentas LIMIT 10 OFFSET 20")]
    [InlineData("SELECT FIRST 5 codigo FROM cuentas", "SELECT\ncodigo FROM cuentas LIMIT 5")]
    [InlineData("SELECT codigo FROM cuentas", "SELECT codigo FROM cuentas")]
    [InlineData("SELECT `codigo` FROM cuentas", "SELECT  \"codigo\"  FROM cuentas")]
    public void ConvertFirebirdToPostgreSql_traduce_first_skip_y_backticks(string firebird, string postgres)
    {
        // FIRST n SKIP m becomes LIMIT n OFFSET m at the end, with a newline after SELECT;
        // backticks become double quotes with spaces around them; a query without either comes
        // back unchanged.
        Assert.Equal(postgres, SQLPostgreSQL.ConvertFirebirdToPostgreSql(firebird));
    }
}
