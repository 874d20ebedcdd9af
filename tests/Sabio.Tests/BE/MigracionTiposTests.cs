/*
 * Each test calls the private instance method TypeDDLFB4 through reflection, passing table,
 * column, source type and size, precision and scale as strings, and compares the DDL text it
 * returns. The cases show that the result depends on both the source type and on particular table
 * and column pairs. A per-column override and a general rule are asserted side by side, so
 * changing either one breaks a neighbouring assertion.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BE_Cuentas;

namespace Sabio.Tests.BE;

/// <summary>
/// El mapeo de tipos de la migracion (TypeDDLFB4 de MigracionHelper, Firebird a Firebird 4, y de
/// MigracionPGHelper, al destino PostgreSQL): tipo de origen, tabla y columna dan el tipo del DDL.
/// </summary>
public class MigracionTiposTests
{
    private static string Tipo<T>(string tabla, string columna, string tipo, string taman, string preci, string escal)
    {
        // GetUninitializedObject runs no constructor, so every field of the helper is left at its
        // default; these tests hold only while TypeDDLFB4 reads nothing that a constructor would
        // set.
        object helper = RuntimeHelpers.GetUninitializedObject(typeof(T));
        // If the method is renamed, made static or public, GetMethod returns null and the Invoke
        // below fails with NullReferenceException. An exception thrown inside the method reaches
        // the test wrapped in TargetInvocationException.
        MethodInfo m = typeof(T).GetMethod("TypeDDLFB4", BindingFlags.Instance | BindingFlags.NonPublic)!;
        return (string)m.Invoke(helper, new object[] { tabla, columna, tipo, taman, preci, escal })!;
    }

    [Fact]
    public void MigracionHelper_texto_corto_es_CHAR_y_largo_VARCHAR()
    {
        // The length decides the text type, not the source type: VARCHAR of 3 becomes CHAR(3),
        // while CHAR of 40 becomes VARCHAR(40).
        Assert.Equal("CHAR(3)", Tipo<MigracionHelper>("CLIENTES", "LETRA", "VARCHAR", "3", "", ""));
        Assert.Equal("VARCHAR(40)", Tipo<MigracionHelper>("CLIENTES", "NOMBRE", "CHAR", "40", "", ""));
    }

    [Fact]
    public void MigracionHelper_BLOB_de_CTACTE_toma_su_medida_fija_y_los_demas_la_que_traen()
    {
        // Precision and scale become the BLOB's pair, here 1000,0. Only CTACTE.OBSERV gets the
        // fixed 80,1, whatever it brings.
        Assert.Equal("BLOB(80,1)", Tipo<MigracionHelper>("CTACTE", "OBSERV", "BLOB", "8", "1000", "0"));
        Assert.Equal("BLOB(1000,0)", Tipo<MigracionHelper>("CLIENTES", "OBSERV", "BLOB", "8", "1000", "0"));
    }

    [Fact]
    public void MigracionHelper_cambia_DECIMAL_y_DOUBLE_solo_en_sus_columnas()
    {
        // The change is per column, not per type: RECIBOS.ESTADO turns DOUBLE into a bare DECIMAL,
        // while RECIBOS.MONTO in the same table keeps DOUBLE.
        Assert.Equal("DOUBLE", Tipo<MigracionHelper>("EMPRES", "NUMSER", "DECIMAL", "8", "18", "4"));
        Assert.Equal("DECIMAL", Tipo<MigracionHelper>("RECIBOS", "ESTADO", "DOUBLE", "8", "", ""));
        Assert.Equal("DOUBLE", Tipo<MigracionHelper>("RECIBOS", "MONTO", "DOUBLE", "8", "", ""));
    }

    [Fact]
    public void MigracionPGHelper_ensancha_y_angosta_enteros_solo_en_sus_columnas()
    {
        // STOCK is widened and UNIDAD, in the same table and with the same source type, stays
        // SMALLINT. Below, ADMINISTRA is narrowed while NUMERO keeps INTEGER.
        Assert.Equal("INTEGER", Tipo<MigracionPGHelper>("ARTICULOS", "STOCK", "SMALLINT", "2", "", ""));
        Assert.Equal("SMALLINT", Tipo<MigracionPGHelper>("ARTICULOS", "UNIDAD", "SMALLINT", "2", "", ""));
        Assert.Equal("SMALLINT", Tipo<MigracionPGHelper>("USUARIOS", "ADMINISTRA", "INTEGER", "4", "", ""));
        Assert.Equal("INTEGER", Tipo<MigracionPGHelper>("USUARIOS", "NUMERO", "INTEGER", "4", "", ""));
    }

    [Fact]
    public void MigracionPGHelper_DECIMAL_lleva_su_precision_salvo_las_columnas_forzadas_a_4_2()
    {
        Assert.Equal("DECIMAL(18,4)", Tipo<MigracionPGHelper>("FACTURAS", "TOTAL", "DECIMAL", "8", "18", "4"));
        // CAJAS.VERSALDOS is forced to 4,2 even though it brings 18,4, which any other DECIMAL
        // keeps.
        Assert.Equal("DECIMAL(4,2)", Tipo<MigracionPGHelper>("CAJAS", "VERSALDOS", "DECIMAL", "8", "18", "4"));
    }

    [Fact]
    public void MigracionPGHelper_BINARY_es_siempre_BINARY_1_y_texto_corto_CHAR()
    {
        // The size 16 is ignored. The text cases place the CHAR/VARCHAR cut between lengths 2 and
        // 10 for this helper.
        Assert.Equal("BINARY(1)", Tipo<MigracionPGHelper>("T", "C", "BINARY", "16", "", ""));
        Assert.Equal("CHAR(2)", Tipo<MigracionPGHelper>("T", "C", "VARCHAR", "2", "", ""));
        Assert.Equal("VARCHAR(10)", Tipo<MigracionPGHelper>("T", "C", "VARCHAR", "10", "", ""));
    }
}
