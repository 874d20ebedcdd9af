/*
 * Board tests on an in-memory SQLite database, which lives only while its connection stays open.
 * Armar opens that connection, creates the three tables the services touch, and builds a
 * TablerosService whose store, loader and context factory all share it. Each test gets its own
 * database and disposes the connection when it ends. Quien builds the caller, and the permission
 * callback decides which boards a reader may see. The tests follow a board through save, publish,
 * archive and read-back. The last test runs TableroMotor directly on a cube built in memory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tableros;
using SabioAPI.Services;
using SabioAPI.Services.Cubos;
using SabioAPI.Services.Tableros;

namespace Sabio.Tests.SabioAPI;

// Tableros (TablerosService over TableroAlmacen's PARAMETROS rows): a draft with errors is never
// published; publishing moves the draft to the published version and empties it; the users see
// only published, unarchived boards they have the use case for.
public class TablerosTests
{
    /// <summary>
    /// The alias is ignored and every context wraps the same open connection. EF Core leaves a
    /// connection it was handed open, so the rows from one context are there for the next.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static (TablerosService Servicio, SqliteConnection Conexion) Armar()
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        // Opening the connection here creates the database. Disposing it in the test deletes
        // everything.
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // EMPRESAS gets one row numbered 1. PARAMETROS is keyed by company and code. USECASE
            // has the columns the model maps, so the board service can read and write use cases.
            cmd.CommandText = """
                CREATE TABLE EMPRESAS (NUMERO INTEGER PRIMARY KEY);
                INSERT INTO EMPRESAS (NUMERO) VALUES (1);
                CREATE TABLE PARAMETROS (EMPRES INTEGER, CODIGO TEXT, DESCRI TEXT, TIPO TEXT, CONFIG TEXT, TEXTO1 TEXT, TEXTO2 TEXT,
                    MEMO1 TEXT, MEMO2 TEXT, NUMER1 NUMERIC, NUMER2 NUMERIC, FECHA1 TEXT, FECHA2 TEXT, BOOLE1 INTEGER, BOOLE2 INTEGER,
                    PRIMARY KEY (EMPRES, CODIGO));
                CREATE TABLE USECASE (CODIGO TEXT PRIMARY KEY, DESCRI TEXT, BLOQUE INTEGER, RAMA TEXT, LABEL TEXT, ESNODO INTEGER,
                    NODO TEXT, FORMUL TEXT, PARAME TEXT, IMAGE1 TEXT, IMAGE2 TEXT, OCULTA INTEGER, WEBMNU TEXT, WEBURL TEXT, CONFIG TEXT);
                """;
            cmd.ExecuteNonQuery();
        }
        var fabrica = new Fabrica(conexion);
        return (new TablerosService(fabrica, new TableroAlmacen(fabrica), new TableroCarga(fabrica, null!),
            new TableroInstantaneas(), new TablerosEnVivo()), conexion);
    }

    /// <summary>
    /// The permission callback answers true only for the codes passed in. Quien(false, codigo) is a
    /// reader granted exactly that board, and Quien(false) is a reader granted nothing.
    /// </summary>
    private static TableroQuien Quien(bool disena, params string[] permisos) =>
        new("EMP", 0, 1, "ana", false, disena, c => Task.FromResult(permisos.Contains(c)), "");

    [Fact]
    public async Task Un_borrador_con_errores_no_se_publica_y_al_publicar_el_borrador_se_vacia()
    {
        var (servicio, conexion) = Armar();
        using (conexion)
        {
            var autor = Quien(true);
            var codigo = (await servicio.NuevoAsync(autor, "Ventas", default)).Tablero!.Codigo;
            var pagina = new TableroPaginaDTO { Id = "p1", Nombre = "Mes", Consulta = new TableroConsultaDTO { Sql = "SELECT 1 AS X", CadaMinutos = 5 } };
            var t = new TableroDefinicionDTO { Codigo = codigo, Nombre = "Ventas", Paginas = [pagina] };
            await servicio.GuardarAsync(autor, t, default);

            // With the query refreshing every 5 minutes, publishing returns at least one
            // error-level warning. The design stays unpublished.
            var rechazado = await servicio.PublicarAsync(autor, codigo, default);
            Assert.False(rechazado.Success);
            Assert.Contains(rechazado.Avisos, a => a.Nivel == "error");
            Assert.False((await servicio.DisenoAsync(autor, codigo, default)).Publicado);

            // The same definition saved with a 30-minute refresh publishes. It is reported as new,
            // leaves no draft behind, and readers get version 1.
            pagina.Consulta.CadaMinutos = 30;
            await servicio.GuardarAsync(autor, t, default);
            var publicado = await servicio.PublicarAsync(autor, codigo, default);
            Assert.True(publicado.Success);
            Assert.True(publicado.Nuevo);
            var diseno = await servicio.DisenoAsync(autor, codigo, default);
            Assert.True(diseno.Publicado);
            Assert.False(diseno.EsBorrador);
            Assert.Equal(1, (await servicio.VistaAsync(Quien(false, codigo), codigo, default)).Tablero!.Version);
        }
    }

    [Fact]
    public async Task El_usuario_ve_solo_lo_publicado_sin_archivar_con_su_permiso()
    {
        var (servicio, conexion) = Armar();
        using (conexion)
        {
            var autor = Quien(true);
            var codigo = (await servicio.NuevoAsync(autor, "Stock", default)).Tablero!.Codigo;
            var lector = Quien(false, codigo);
            // Before publication, even a reader who holds the board's permission sees no boards.
            Assert.Empty((await servicio.VisiblesAsync(lector, default)).Tableros);

            await servicio.GuardarAsync(autor, new TableroDefinicionDTO { Codigo = codigo, Nombre = "Stock",
                Paginas = [new TableroPaginaDTO { Id = "p1", Nombre = "Hoy", Consulta = new TableroConsultaDTO { Sql = "SELECT 1 AS X" } }] }, default);
            Assert.True((await servicio.PublicarAsync(autor, codigo, default)).Success);
            Assert.Equal(codigo, (await servicio.VisiblesAsync(lector, default)).Tableros.Single().Codigo);
            // Once the board is published, a reader without the permission still sees nothing.
            Assert.Empty((await servicio.VisiblesAsync(Quien(false), default)).Tableros);

            // Archiving hides a published board again from the reader who could see it.
            await servicio.ArchivarAsync(autor, codigo, true, default);
            Assert.Empty((await servicio.VisiblesAsync(lector, default)).Tableros);
        }
    }

    [Fact]
    public async Task Un_tablero_de_mas_de_20000_caracteres_se_lee_entero()
    {
        var (servicio, conexion) = Armar();
        using (conexion)
        {
            var autor = Quien(true);
            var codigo = (await servicio.NuevoAsync(autor, "Ventas", default)).Tablero!.Codigo;
            // Enumerable.Range(2, 2000) appends unions for 2 through 2001. That gives about 42,900
            // characters, more than twice the 20,000 in the test name, and the text must come back
            // identical.
            var sql = "SELECT 1 AS X" + string.Concat(Enumerable.Range(2, 2000).Select(n => $" UNION ALL SELECT {n}"));
            await servicio.GuardarAsync(autor, new TableroDefinicionDTO { Codigo = codigo, Nombre = "Ventas",
                Paginas = [new TableroPaginaDTO { Id = "p1", Nombre = "Mes", Consulta = new TableroConsultaDTO { Sql = sql } }] }, default);

            Assert.Equal(sql, (await servicio.DisenoAsync(autor, codigo, default)).Tablero!.Paginas.Single().Consulta.Sql);
        }
    }

    [Fact]
    public void Una_regla_de_seguridad_sobre_un_campo_que_el_cubo_no_trae_no_deja_ver_filas()
    {
        // The cube has one CLIENTE dimension over two rows, labelled Uno and Dos. Motor applies a
        // single "en" filter on whichever field it is given.
        var datos = new CuboDatos([new CuboColumnaDimension("CLIENTE", [0, 1], ["Uno", "Dos"], null!)], 2, 0);
        TableroMotor Motor(string campo) => new(datos, new TableroPaginaDTO(), DateOnly.FromDateTime(DateTime.Today),
            [new TableroFiltroDTO { Campo = campo, Operador = "en", Valores = ["Uno"] }]);

        Assert.Equal(1, Motor("CLIENTE").FilasVisibles);
        // The filter names a field the cube does not have. The engine shows no rows rather than
        // skipping the filter.
        Assert.Equal(0, Motor("VENDEDOR").FilasVisibles);
    }
}
