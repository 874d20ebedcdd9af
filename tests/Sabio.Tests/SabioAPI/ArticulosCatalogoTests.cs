/*
 * Builds each test's data in an in-memory SQLite connection that stays open for the whole test. It
 * creates plain tables named like the views and tables the catalog code queries and hands that one
 * connection to every context the factory makes. Fila writes V_CATALOGO rows against a fixed
 * column list. ArticulosService gets only the claims accessor, that factory and a PreciosService
 * over it. The tests then search by owner code or barcode, or read the catalog listing, and check
 * which lines come back and the unit price, price mode and BONI.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Comunes.Models.Stock;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Catálogo de artículos (ArticulosService): un código propietario se resuelve contra V_CATALOGO y
// deja sólo las líneas habilitadas, sin packs salvo que se pidan; el listado del catálogo pone a cada
// unidad el precio de lista, salvo que PCATALOGOFORZADO fije la lista del catálogo (precio especial y
// BONI = PRELIS - precio forzado).
public class ArticulosCatalogoTests
{
    /// <summary>
    /// Every context reuses the one open connection, because an in-memory SQLite database vanishes
    /// once its last connection closes and a new connection would see an empty database.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// Fila supplies its values in exactly this order, so adding or moving a column means editing
    /// both.
    /// </summary>
    private const string Columnas = "CODART, DESCRI, UBICAC, CODBAR, CODABR, OBSERV, ESLIQUI, NIVEL_DESTACADO, PERFIL, MUELIS, VTAWEB, SINDTO, " +
        "COSREP, BONIFI, STRBON, PORUTI, STRUTI, IVA, IMPINT, PRELIS, MONEDA, RUBRO, NOMRUB, SUBRUB, NOMSUB, MARCA, NOMMAR, MODELO, " +
        "NOMMOD, TIPPRO, NOMTIP, NUMIMG, NUMIMG_SIZE, UNIVTA, TIPOBARRA, BARRASGTIN, BARRAS, BARRASPROPIETARIO, COD1, COD2, REFERENCIA, " +
        "CODARTOMAS, ESPACK, ESTADO, SFOTOART, DESLAR, PROVPART, STKCALC, STOCK_P, FACSINST, MERCTRANS";

    private static (ArticulosService Servicio, SqliteConnection Conexion) Armar(string datos)
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        // Opened here and left open for the caller to dispose, since closing it discards all the
        // data.
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // V_CATALOGO is a plain table with untyped columns. The caller's inserts are appended
            // to the same batch, so schema and data go in with one command.
            cmd.CommandText = $"""
                CREATE TABLE V_CATALOGO ({Columnas});
                CREATE TABLE MODELOBARRAS (ID INTEGER, CODART TEXT, TIPO INTEGER, GTIN TEXT, BARRAS TEXT, HABILITADO TEXT);
                CREATE TABLE LINKSXTIPO (TIPO TEXT, LINK TEXT);
                CREATE TABLE PARAMES (CATEGORIA TEXT, CLAVE TEXT, VALOR TEXT);
                CREATE TABLE ARTICULOS (CODIGO TEXT PRIMARY KEY, COSREP REAL, PRELIS REAL, PORUTI REAL, IVA REAL,
                    BONIFI REAL, IMPINT REAL, MONEDA INTEGER);
                CREATE TABLE PRECIOS_X_LISTAPRE (LISTA INTEGER, CODART TEXT, FECVIG TEXT, PRECIO REAL);
                CREATE TABLE LISTAPRECIOS (NUMERO INTEGER PRIMARY KEY, FACTOR REAL, FACSUB INTEGER);
                """ + datos;
            cmd.ExecuteNonQuery();
        }
        var fabrica = new Fabrica(conexion);
        // The identity is built without an authentication type, so it is not authenticated; it
        // carries only the Alias claim.
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "EMP") })) }
        };
        // Only the accessor, the factory and a PreciosService over the same factory are given, and
        // every other dependency is null.
        var servicio = new ArticulosService(null, null, http, fabrica, null, null, new PreciosService(null, fabrica), null);
        return (servicio, conexion);
    }

    // Artículo A1 (habilitado) y el pack P1, los dos con el código propietario XYZ-9 en COD1.
    private static string Fila(string codart, int esPack, int rubro = 0, string cod1 = "XYZ-9") =>
        $"INSERT INTO V_CATALOGO ({Columnas}) VALUES ('{codart}', 'Artículo {codart}', 0, NULL, NULL, NULL, 0, 0, 0, 0, 1, 0, " +
        $"200.0, 0.0, NULL, 0.0, NULL, 21.0, 0.0, 500.0, 1, {rubro}, NULL, 0, NULL, 0, NULL, 0, NULL, 0, NULL, 0, 0, 1, 1, NULL, 'B{codart}', NULL, " +
        $"'{cod1}', NULL, NULL, NULL, {esPack}, 'TRUE', 'S', NULL, NULL, 0.0, 0.0, 0, 0);";

    [Fact]
    public async Task Codigo_propietario_devuelve_la_linea_habilitada_sin_los_packs()
    {
        // Both rows share XYZ-9 in COD1 and only P1 has ESPACK set, so a single result shows the
        // pack was left out.
        var (servicio, conexion) = Armar(Fila("A1", 0) + Fila("P1", 1));
        using (conexion)
        {
            // The search text is padded and lowercase, so the expected match shows the code is
            // trimmed and compared without regard to case.
            var match = await servicio.BuscarArticuloCatalogoPorCodigoAsync(" xyz-9 ");

            Assert.Equal(1, match.Total);
            Assert.Equal("A1", Assert.Single(match.Lineas).Codart);
        }
    }

    [Fact]
    public async Task Codigo_propietario_incluye_el_pack_si_se_pide()
    {
        var (servicio, conexion) = Armar(Fila("A1", 0) + Fila("P1", 1));
        using (conexion)
        {
            var match = await servicio.BuscarArticuloCatalogoPorCodigoAsync("XYZ-9", incluirCodigosPack: true);

            Assert.Equal(new[] { "A1", "P1" }, match.Lineas.Select(l => l.Codart).OrderBy(c => c));
        }
    }

    // Un GTIN-13 válido escaneado se busca como código de barras (TIPOBARRA 0), no como código propietario.
    [Fact]
    public async Task Codigo_de_barras_GTIN_valido_encuentra_el_articulo()
    {
        // Sets TIPOBARRA from 1 to 0 and fills BARRASGTIN and BARRAS with the 14- and 13-digit
        // forms of the scanned code. If Fila's layout no longer contains this exact text, Replace
        // leaves the row as it was.
        var fila = Fila("G1", 0).Replace("1, 1, NULL, 'BG1'", "1, 0, '07790001000019', '7790001000019'");
        var (servicio, conexion) = Armar(fila);
        using (conexion)
        {
            var match = await servicio.BuscarArticuloCatalogoPorCodigoAsync("7790001000019");

            Assert.Equal("Código de barras", match.MetodoBusqueda);
            Assert.Equal("G1", Assert.Single(match.Lineas).Codart);
        }
    }

    [Fact]
    public async Task Catalogo_pone_a_cada_unidad_el_precio_de_lista()
    {
        // ARTICULOS values follow its column order: COSREP 200, PRELIS 450, PORUTI 0, IVA 21,
        // BONIFI 0, IMPINT 0, MONEDA 1.
        var (servicio, conexion) = Armar(Fila("A1", 0) + "INSERT INTO ARTICULOS VALUES ('A1', 200, 450, 0, 21, 0, 0, 1);");
        using (conexion)
        {
            var respuesta = await servicio.ObtenerCatalogoAsync();

            var producto = Assert.Single(respuesta.ListaProductos);
            var unidad = Assert.Single(producto.Unidades);
            // 450 is the PRELIS from ARTICULOS, not the 500 in the V_CATALOGO row.
            Assert.Equal(450m, unidad.Precio);
            Assert.Equal(ModoPrecioEnum.Lista, unidad.Modo);
            // BONI of 50 is the V_CATALOGO PRELIS of 500 minus the unit price of 450.
            Assert.Equal(50m, producto.BONI);
            Assert.False(producto.FotoSinPrecio);
        }
    }

    [Fact]
    public async Task PCATALOGOFORZADO_fija_el_precio_de_la_lista_de_su_posicion()
    {
        // The parameter turns on the catalog override at position 2. List 2 has factor 1 and a
        // price of 380, in force from its FECVIG.
        var (servicio, conexion) = Armar(Fila("A1", 0) + """
            INSERT INTO ARTICULOS VALUES ('A1', 200, 450, 0, 21, 0, 0, 1);
            INSERT INTO PARAMES VALUES ('N', 'pcatalogoforzado', 'CATALOGO=true|POSICION=2');
            INSERT INTO LISTAPRECIOS VALUES (2, 1, 0);
            INSERT INTO PRECIOS_X_LISTAPRE VALUES (2, 'A1', '2024-01-01 00:00:00', 380);
            """);
        using (conexion)
        {
            var respuesta = await servicio.ObtenerCatalogoAsync();

            var producto = Assert.Single(respuesta.ListaProductos);
            var unidad = Assert.Single(producto.Unidades);
            Assert.Equal(380m, unidad.Precio);
            Assert.Equal(ModoPrecioEnum.Especial, unidad.Modo);
            // 120 is the 500 from V_CATALOGO minus the forced 380.
            Assert.Equal(120m, producto.BONI);
        }
    }

    [Fact]
    public async Task Etiqueta_con_otros_filtros_busca_por_codigo_dentro_de_los_filtros()
    {
        // A1 and A3 are in rubro 1 but only A1 has XYZ-9; A2 has the code but is in rubro 2, so
        // only A1 passes both the filter and the label.
        var (servicio, conexion) = Armar(Fila("A1", 0, rubro: 1) + Fila("A2", 0, rubro: 2) + Fila("A3", 0, rubro: 1, cod1: "OTRO") + """
            INSERT INTO ARTICULOS VALUES ('A1', 200, 450, 0, 21, 0, 0, 1), ('A2', 200, 450, 0, 21, 0, 0, 1), ('A3', 200, 450, 0, 21, 0, 0, 1);
            """);
        using (conexion)
        {
            // The label is lowercase, so the code match inside the filters also ignores case.
            var respuesta = await servicio.ObtenerCatalogoAsync(new FiltroArticulosModel { Rid = 1, RUBR = 1 }, etiqueta: "xyz-9");

            Assert.Equal("A1", Assert.Single(respuesta.ListaProductos).CODART);
        }
    }
}
