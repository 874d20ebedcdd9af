using System.Data;
using BE_Stock;
using Comunes;
using Npgsql;
using SylaVel;

namespace Sabio.Tests.BE;

/// <summary>
/// Los metodos de pedidos de BEStock que llama PedidosService, por Entorno sobre el PostgreSQL que
/// .ci/run arranca (SABIO_PG_HOST, usuario y clave postgres). Cada clase de pruebas arma su base.
/// </summary>
// These clear Npgsql's pools when they end: not run beside one another.
[Collection("Pools de Npgsql")]
public class BEStockPedidosTests : IDisposable
{
    private static readonly string Host = Environment.GetEnvironmentVariable("SABIO_PG_HOST") ?? "127.0.0.1";
    private readonly string Base = "sabio_be_" + Guid.NewGuid().ToString("N")[..8];
    private readonly Entorno EN;

    public BEStockPedidosTests()
    {
        Ejecutar("postgres", $"CREATE DATABASE {Base}");
        Ejecutar(Base, """
            CREATE TABLE DETMOVNOCONART (NUMINT_ integer PRIMARY KEY, NUMERO_ integer, ORDEN_ smallint, CANTID_ numeric(18,4), CODART_ varchar(250),
              DESCRI_ varchar(250), PREUNI_ numeric(18,4), FECENT_ timestamp, CTRCOM_ integer, CENCOS_ smallint, IVA_ numeric(18,4), DESCUE_ numeric(18,4),
              TARA_ numeric(18,4), STRDES_ varchar(250), ESHIJO_ boolean, GTACOM_ smallint, GTAVTA_ smallint, NRODES_ varchar(250), COSREP_ numeric(18,4),
              PRESEN_ numeric(18,4), IMPINT_ numeric(18,4), TRANID_ integer, COMISI_ numeric(18,4), PREPAR_ numeric(18,4), PRIORI_ smallint, LISPRE_ smallint,
              AJUSTE_ numeric(18,4), VALADI_ numeric(18,4), NOIMPR_ smallint, NUMPAD_ integer, PESO_ numeric(18,4), UBICAR_ integer, ESTADO_ smallint,
              USUARI_ smallint, AFESTK_ smallint, DEPOSI_ smallint, FECSTK_ timestamp, CPRSTK_ smallint, DESCPR_ smallint, CANHIS_ numeric(18,4));
            CREATE TABLE MOVSERIALESNOCON (NOCONT_ integer, NROSER_ integer, CANTID_ numeric(18,4));
            INSERT INTO DETMOVNOCONART (NUMINT_, NUMERO_, CANTID_, CODART_, PREPAR_, ESTADO_, USUARI_) VALUES (1, 10, 5, 'A1', 3, 1, 0);
            """);
        EN = new Entorno(FuncionesComunes.EMotores.PostgreSQL_16) { Server = Host, Base = Base, User = "postgres", Pass = "postgres", Port = 5432 };
        EN.Conectar();
    }

    public void Dispose()
    {
        try { EN.DB.CerrarConexion(); } catch { }
        NpgsqlConnection.ClearAllPools();
        Ejecutar("postgres", $"DROP DATABASE IF EXISTS {Base} WITH (FORCE)");
    }

    private static void Ejecutar(string baseDatos, string sql)
    {
        using var cn = new NpgsqlConnection($"Host={Host};Username=postgres;Password=postgres;Database={baseDatos}");
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        cmd.ExecuteNonQuery();
    }

    private DataRow Linea(int numint)
    {
        var dt = new DataTable();
        using var cn = new NpgsqlConnection($"Host={Host};Username=postgres;Password=postgres;Database={Base}");
        cn.Open();
        new NpgsqlDataAdapter($"SELECT * FROM DETMOVNOCONART WHERE NUMINT_ = {numint}", cn).Fill(dt);
        return dt.Rows[0];
    }

    [Fact]
    public void CambiarEstadoLineasTomadas_graba_estado_y_usuario_y_solo_toca_lo_preparado_si_se_cierra_o_se_informa()
    {
        var be = new BEStock(EN);

        Assert.True(be.CambiarEstadoLineasTomadas(1, 2, 7));
        DataRow r = Linea(1);
        Assert.Equal(2, Convert.ToInt32(r["estado_"]));
        Assert.Equal(7, Convert.ToInt32(r["usuari_"]));
        Assert.Equal(3m, Convert.ToDecimal(r["prepar_"]));

        Assert.True(be.CambiarEstadoLineasTomadas(1, 3, 7, 4));
        Assert.Equal(4m, Convert.ToDecimal(Linea(1)["prepar_"]));

        // Estado 4 (cerrado) deja lo preparado en la cantidad informada, aunque sea cero.
        Assert.True(be.CambiarEstadoLineasTomadas(1, 4, 7));
        Assert.Equal(0m, Convert.ToDecimal(Linea(1)["prepar_"]));
    }

    [Fact]
    public void CambiarEstadoLineasTomadas_falla_sin_la_linea_y_no_la_toca()
    {
        var be = new BEStock(EN);

        Assert.False(be.CambiarEstadoLineasTomadas(99, 2, 7));
        Assert.Equal(1, Convert.ToInt32(Linea(1)["estado_"]));
        // Los seriales (MOVSERIALESNOCON) no se prueban: la tabla nombra sus columnas con textos
        // ocultos (SylaVel.Enumeracion), que no tienen valor aqui.
    }

    // VAL_ADIC answers only the commission flag (FLGPRO_ 1): no percentage, no amount.
    private DataRow LineaConValorAdicional(decimal cantid)
    {
        Ejecutar(Base, """
            CREATE OR REPLACE FUNCTION VAL_ADIC(smallint, integer, text, smallint, smallint, integer, smallint, smallint, smallint)
              RETURNS TABLE (BONVEN_ numeric, STRBON_ varchar, FLGPRO_ numeric, POSPOR_ numeric, PRECIO_ numeric)
              AS $$ SELECT 0::numeric, 'Flete'::varchar, 1::numeric, 0::numeric, 0::numeric $$ LANGUAGE sql;
            """);
        var dt = new DataTable();
        foreach (string c in new[] { "STRBON_", "POSPOR_", "BONVEN_", "PRECIO_", "FLGPRO_", "PESOS_", "BONIFI_", "CANTID" })
            dt.Columns.Add(c, c == "STRBON_" ? typeof(string) : typeof(decimal));
        DataRow row = dt.NewRow();
        row["BONIFI_"] = 30m;
        row["CANTID"] = cantid;
        return row;
    }

    [Fact]
    public void AgregarValoresAdicionales_con_solo_la_marca_suma_la_bonificacion_repartida_en_la_cantidad()
    {
        var be = new BEStock(EN);
        DataRow row = LineaConValorAdicional(3);
        decimal precio = 100;

        be.AgregarValoresAdicionales(row, ref precio, 1, 1, "A1");

        Assert.Equal(10m, Convert.ToDecimal(row["PESOS_"]));
        Assert.Equal(110m, precio);
    }

    [Fact]
    public void AgregarValoresAdicionales_con_la_marca_y_linea_sin_cantidad_no_suma_nada()
    {
        var be = new BEStock(EN);
        DataRow row = LineaConValorAdicional(0);
        decimal precio = 100;

        be.AgregarValoresAdicionales(row, ref precio, 1, 1, "A1");

        Assert.Equal(0m, Convert.ToDecimal(row["PESOS_"]));
        Assert.Equal(100m, precio);
    }
}
