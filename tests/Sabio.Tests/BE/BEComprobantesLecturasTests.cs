using System.Data;
using BE_Comprobantes;
using Comunes;
using Npgsql;
using SylaVel;

namespace Sabio.Tests.BE;

/// <summary>
/// Las reglas de BEComproStock/BEComproNoCon en que se apoya LecturasService (el codigo del comprobante y
/// el numero que se graba), y el corte de BEComproCon antes de grabar un rechazo de cheque, por Entorno
/// sobre el PostgreSQL que .ci/run arranca, y el corte de la importacion ZENRIVEX sin su parametro, sobre
/// su Firebird. Las tablas se crean con las columnas de las clases de SylaVel que las leen.
/// </summary>
// These clear Npgsql's pools when they end: not run beside one another.
[Collection("Pools de Npgsql")]
public class BEComprobantesLecturasTests : IDisposable
{
    private static readonly string Host = Environment.GetEnvironmentVariable("SABIO_PG_HOST") ?? "127.0.0.1";
    private readonly string Base = "sabio_be_" + Guid.NewGuid().ToString("N")[..8];
    private readonly Entorno EN;

    public BEComprobantesLecturasTests()
    {
        Ejecutar("postgres", $"CREATE DATABASE {Base}");
        EN = new Entorno(FuncionesComunes.EMotores.PostgreSQL_16) { Server = Host, Base = Base, User = "postgres", Pass = "postgres", Port = 5432 };
        Ejecutar(Base, CrearTabla(new COMPROBANTES(EN)) + """
            INSERT INTO COMPROBANTES (CODIGO_, TABLA_, COMPOR_, SIGNO_, SIGSTK_) VALUES ('AJU', 'STOCK', '', '+', '+');
            """);
        EN.Conectar();
    }

    public void Dispose()
    {
        try { EN.DB.CerrarConexion(); } catch { }
        NpgsqlConnection.ClearAllPools();
        Ejecutar("postgres", $"DROP DATABASE IF EXISTS {Base} WITH (FORCE)");
    }

    private static string CrearTabla(DataTable t)
    {
        var cols = t.Columns.Cast<DataColumn>().Where(c => !string.IsNullOrEmpty(c.ColumnName)).Select(c => c.ColumnName + " " + (Type.GetTypeCode(c.DataType) switch
        {
            TypeCode.Int16 => "smallint",
            TypeCode.Int32 => "integer",
            TypeCode.Int64 => "bigint",
            TypeCode.Decimal or TypeCode.Double or TypeCode.Single => "numeric(18,4)",
            TypeCode.Boolean => "boolean",
            TypeCode.DateTime => "timestamp",
            _ => c.DataType == typeof(byte[]) ? "bytea" : "text",
        }));
        return $"CREATE TABLE {t.TableName} ({string.Join(", ", cols)});\n";
    }

    private static void Ejecutar(string baseDatos, string sql)
    {
        using var cn = new NpgsqlConnection($"Host={Host};Username=postgres;Password=postgres;Database={baseDatos}");
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void Codigo_queda_si_el_comprobante_existe_y_se_vacia_si_no()
    {
        var valido = new BEComproNoCon(EN) { Codigo = "AJU" };
        Assert.Equal("AJU", valido.Codigo);
        Assert.True(valido.EsDeStock);

        var desconocido = new BEComproNoCon(EN) { Codigo = "XXX" };
        Assert.Equal("", desconocido.Codigo);
    }

    [Fact]
    public void NroComGrabacion_termina_en_la_letra_sin_blancos_y_en_mayuscula()
    {
        var noCon = new BEComproNoCon(EN) { Codigo = "AJU", Numero = 45, Letra = " r " };
        noCon.PtoVta = 3;

        // Los formatos de punto de venta y numero son textos ocultos (FormatosDatos): solo se mira el orden.
        Assert.StartsWith(3.ToString(FormatosDatos.PtoVta), noCon.NroComGrabacion);
        Assert.EndsWith(45.ToString(FormatosDatos.NumeroComprobante) + "R", noCon.NroComGrabacion);
    }

    [Fact]
    public void GrabarRechazoCheque_sin_cobro_del_cheque_corta_antes_de_grabar()
    {
        var con = new BEComproCon(EN);
        string err = "";

        Assert.False(con.GrabarRechazoCheque(null, ref err));
        Assert.Equal("No existe el cobro del cheque a rechazar.", err);
    }

    [Fact]
    public void Transfer_ZENRIVEX_sin_parametro_de_importacion_corta_con_ese_error()
    {
        // Firebird devuelve las columnas en mayusculas, como las busca el filtro de ParametrosHelper.
        string ruta = Path.Combine(Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."), "be-zenrivex.fdb");
        var fb = new Entorno(FuncionesComunes.EMotores.Firebird_3) { Server = Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost", Base = ruta, User = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Pass = Environment.GetEnvironmentVariable("ISC_PASSWORD"), Port = 3050 };
        FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase($"DataSource={fb.Server};Database={ruta};User={fb.User};Password={fb.Pass}", overwrite: true);
        fb.Conectar();
        fb.DB.Execute(CrearTabla(new PARAMETROS(fb)).Replace(" text", " VARCHAR(200)").TrimEnd(';', '\n'));
        fb.PH.Reset();
        string xml = Path.Combine(Path.GetTempPath(), Base + ".xml");
        File.WriteAllText(xml, "<Remitos><Remito><Codcliente>1</Codcliente><CodReferencia>7</CodReferencia><Fecha>2026-12-01</Fecha></Remito></Remitos>");
        var archivos = new DataTable();
        archivos.Columns.Add("FILENAME", typeof(string));
        archivos.Rows.Add(xml);
        var zen = new BEIntegracionesZENRIVEX(fb);

        zen.ProcesarXMLTransfer(archivos, "TRANSFER");
        fb.DB.CerrarConexion();

        Assert.Equal(1, zen.cantidadMal);
        Assert.EndsWith(": Falta setear Parametro Importación de Integración ZENRIVEX.", zen.stErrores);
    }
}
