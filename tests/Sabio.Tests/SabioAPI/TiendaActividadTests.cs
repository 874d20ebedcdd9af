/*
 * Covers two parts of the store activity, each on in-memory SQLite tables built by hand inside the
 * test. ArticulosAsync aggregates B2B_EVENTOS per article over a period, reaching its database
 * through Fabrica and the Alias claim. EventosAsync is given a context, a list of events and the
 * visits keyed by session number. It turns each event into a sentence plus the name of whoever
 * acted.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.TiendaActividad;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Los eventos de la tienda como oraciones (TiendaActividadTextos.EventosAsync): el artículo por su
// descripción, la cuenta por su nombre, y quien actuó es el vendedor cuando la visita fue suya.
// Los artículos del período (TiendaActividadService.ArticulosAsync): fichas, agregados y lo pedido
// según los renglones del pedido, y la conversión como pedidos por ficha.
public class TiendaActividadTests
{
    /// <summary>
    /// Every context shares the test's open connection, so the hand-made tables are visible to the
    /// service. The alias is ignored.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task Articulos_cuenta_fichas_y_pedidos_y_la_conversion_es_pedidos_por_ficha()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Article T10 has seven events: four FICHA in the period from accounts 40 and 41, an
            // AGREGA of 2, a PEDIDO pointing at order 100, and a later FICHA that falls outside
            // the period.
            cmd.CommandText =
                "CREATE TABLE B2B_EVENTOS (NUMERO INTEGER, SESION INTEGER, FECHA TEXT, TIPO TEXT, CTACTE INTEGER, CODART TEXT, CANTID NUMERIC, IMPORT NUMERIC, NUMINT INTEGER, TEXTO TEXT, RESULT INTEGER, DATOS TEXT);"
                + "CREATE TABLE DETMOVNOCONART (NUMINT INTEGER, NUMERO INTEGER, CODART TEXT, CANTID NUMERIC, PREUNI NUMERIC, DESCUE NUMERIC);"
                + "CREATE TABLE ARTICULOS (CODIGO TEXT, DESCRI TEXT);"
                + "INSERT INTO B2B_EVENTOS (NUMERO, SESION, FECHA, TIPO, CTACTE, CODART, CANTID, NUMINT) VALUES"
                + " (1, 1, '2026-03-10 10:00:00', 'FICHA', 40, 'T10', NULL, NULL), (2, 1, '2026-03-10 10:01:00', 'FICHA', 40, 'T10', NULL, NULL),"
                + " (3, 2, '2026-03-11 10:00:00', 'FICHA', 41, 'T10', NULL, NULL), (4, 2, '2026-03-11 10:01:00', 'FICHA', 41, 'T10', NULL, NULL),"
                + " (5, 1, '2026-03-10 10:02:00', 'AGREGA', 40, 'T10', 2, NULL), (6, 1, '2026-03-10 10:05:00', 'PEDIDO', 40, NULL, NULL, 100),"
                + " (7, 3, '2026-04-02 10:00:00', 'FICHA', 40, 'T10', NULL, NULL);"
                + "INSERT INTO DETMOVNOCONART VALUES (1, 100, 'T10', 2, 50, 10);"
                + "INSERT INTO ARTICULOS VALUES ('T10', 'Tornillo 10 mm');";
            // Only these three tables exist, so the service's query must not touch any other.
            cmd.ExecuteNonQuery();
        }
        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "emp")], "test")) };
        // Only the HTTP accessor and the factory are supplied; the other five dependencies are
        // null here.
        var servicio = new TiendaActividadService(new HttpContextAccessor { HttpContext = http }, new Fabrica(conexion), null, null, null, null, null);

        // The period spans the month of the first six events and ends before the seventh.
        var r = await servicio.ArticulosAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));

        Assert.True(r.Success);
        var fila = Assert.Single(r.Articulos);
        Assert.Equal("Tornillo 10 mm", fila.Descripcion);
        // The four in-period FICHA events count, while the later one does not.
        Assert.Equal(4, fila.Fichas);
        Assert.Equal(2m, fila.UnidadesAgregadas);
        Assert.Equal(1, fila.Pedidos);
        // The expected 90 comes from the single line of order 100: quantity 2, unit price 50,
        // discount 10.
        Assert.Equal(90m, fila.ImportePedido);
        // Conversion is orders per ficha as a percentage, so 1 order over 4 fichas gives 25.
        Assert.Equal(25m, fila.Conversion);
        // Accounts 40 and 41 each opened the article's ficha.
        Assert.Equal(2, fila.Cuentas);
    }

    [Fact]
    public async Task Describe_el_evento_con_el_articulo_y_quien_lo_hizo()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Names and the description carry trailing spaces that the expected texts leave out.
            // Account 40 has seller 2.
            cmd.CommandText =
                "CREATE TABLE CUENTAS (NUMINT INTEGER, NUMERO INTEGER, NOMBRE TEXT, VENDED INTEGER, MAIL TEXT, TELEFO TEXT);"
                + "CREATE TABLE ARTICULOS (CODIGO TEXT, DESCRI TEXT);"
                + "CREATE TABLE VENDEDORES (NUMERO INTEGER, NOMBRE TEXT);"
                + "INSERT INTO CUENTAS VALUES (40, 1040, 'Ferretería Sur ', 2, NULL, NULL);"
                + "INSERT INTO ARTICULOS VALUES ('T10', 'Tornillo 10 mm ');"
                + "INSERT INTO VENDEDORES VALUES (2, 'Marta');";
            cmd.ExecuteNonQuery();
        }
        using var db = new global::SabioDbContext.SabioDbContext(
            new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
        // Visit 1 was made by user 40 under Tipusu 1, which is the account itself. Visit 2 was
        // made by user 2 under Tipusu 2, and its expected actor is seller 2's name.
        var visitas = new Dictionary<int, B2b_SesionesModel>
        {
            [1] = new() { Numero = 1, Tipusu = 1, Usuari = 40, Ctacte = 40 },
            [2] = new() { Numero = 2, Tipusu = 2, Usuari = 2, Ctacte = 40 },
        };
        var eventos = new List<B2b_EventosModel>
        {
            new() { Numero = 1, Sesion = 1, Tipo = "AGREGA", Ctacte = 40, Codart = "T10", Cantid = 2.5m },
            new() { Numero = 2, Sesion = 2, Tipo = "CLIENTE", Ctacte = 40 },
        };

        // Each event's Sesion picks its visit from visitas, while article and account texts are
        // read through db.
        var filas = await TiendaActividadTextos.EventosAsync(db, eventos, visitas);

        // The expected text writes the quantity with a decimal comma.
        Assert.Equal("Agregó 2,5 × Tornillo 10 mm", filas[0].Descripcion);
        Assert.Equal("Ferretería Sur", filas[0].Quien);
        Assert.Equal("Trabaja con Ferretería Sur", filas[1].Descripcion);
        Assert.Equal("Marta", filas[1].Quien);
    }
}
