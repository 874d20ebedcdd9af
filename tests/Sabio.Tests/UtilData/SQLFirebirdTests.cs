/*
 * Checks against a live Firebird server that SQL.Execute with its NoParar flag reports a
 * duplicate-key error as false plus a message, while the plain overload still throws. Settings
 * come from environment variables, and ISC_PASSWORD and SABIO_FB_DIR are required.
 */
using FirebirdSql.Data.FirebirdClient;
using UtilData.SQL;

namespace Sabio.Tests.UtilData;

/// <summary>
/// Corre contra el Firebird 3 que .ci/run instala y arranca (SABIO_FB_HOST, ISC_USER/ISC_PASSWORD, bases en SABIO_FB_DIR).
/// </summary>
public class SQLFirebirdTests
{
    [Fact]
    public void Execute_con_NoParar_devuelve_false_y_el_mensaje_ante_una_clave_repetida()
    {
        string host = Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost";
        string clave = Environment.GetEnvironmentVariable("ISC_PASSWORD")
            ?? throw new InvalidOperationException("Falta ISC_PASSWORD: esta prueba corre con el servidor Firebird que arranca .ci/run.");
        string ruta = Path.Combine(Environment.GetEnvironmentVariable("SABIO_FB_DIR")
            ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."), "utildata-noparar.fdb");
        using var motor = new SQL();
        string cadena = motor.GetConnectionString(host, ruta, Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", clave);
        // overwrite: true replaces the file left by an earlier run, so the table starts empty.
        FbConnection.CreateDatabase(cadena, overwrite: true);
        motor.AbrirConexion(cadena);
        Assert.True(motor.Execute("CREATE TABLE RUBROS (NUMERO SMALLINT NOT NULL PRIMARY KEY, NOMBRE VARCHAR(40))"));
        Assert.True(motor.Execute("INSERT INTO RUBROS VALUES (1, 'Bebidas')"));

        string strErr = "";
        // With NoParar true the violation does not throw; Execute returns false and writes the
        // server message into strErr.
        Assert.False(motor.Execute("INSERT INTO RUBROS VALUES (1, 'Bebidas')", true, ref strErr));
        Assert.Contains("PRIMARY", strErr);
        // Sin NoParar el mismo error sigue llegando como excepción.
        Assert.ThrowsAny<Exception>(() => motor.Execute("INSERT INTO RUBROS VALUES (1, 'Bebidas')"));
        // A count of 1 shows that neither failed insert left a row.
        Assert.Equal(1, motor.GetNumber("SELECT COUNT(*) FROM RUBROS"));
    }
}
