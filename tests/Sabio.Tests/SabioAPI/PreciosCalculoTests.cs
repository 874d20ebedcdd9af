using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Article price (PreciosService.CalcularPrecioArticuloAsync): the standard price is the replacement
// cost less its bonus plus the internal tax on that cost; a list price is the latest one in force at
// the date, and a list without a price for the article gives Prelis times the list factor; a price in
// another currency is converted with the latest rate up to the date.
public class PreciosCalculoTests
{
    private static (global::SabioDbContext.SabioDbContext Db, SqliteConnection Conexion) Armar(string datos)
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            cmd.CommandText = """
                CREATE TABLE ARTICULOS (CODIGO TEXT PRIMARY KEY, COSREP REAL, PRELIS REAL, PORUTI REAL, IVA REAL,
                    BONIFI REAL, IMPINT REAL, MONEDA INTEGER);
                CREATE TABLE PRECIOS_X_LISTAPRE (LISTA INTEGER, CODART TEXT, FECVIG TEXT, PRECIO REAL);
                CREATE TABLE LISTAPRECIOS (NUMERO INTEGER PRIMARY KEY, FACTOR REAL, FACSUB INTEGER);
                CREATE TABLE COTIZACIONES (MONEDA INTEGER, FECHA TEXT, TASA REAL, RESPEC INTEGER);
                """ + datos;
            cmd.ExecuteNonQuery();
        }
        var db = new global::SabioDbContext.SabioDbContext(
            new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
        return (db, conexion);
    }

    [Fact]
    public async Task Precio_standard_es_el_costo_bonificado_mas_el_impuesto_interno()
    {
        var (db, conexion) = Armar("INSERT INTO ARTICULOS VALUES ('A1', 200, 500, 0, 21, 10, 5, 1);");
        using (conexion)
        using (db)
        {
            // 200 less 10% = 180, plus 5% internal tax on 180 = 189.
            var precio = await new PreciosService().CalcularPrecioArticuloAsync(db, "A1", 0, null, 1, new DateTime(2024, 7, 1));
            Assert.Equal(189m, precio);
        }
    }

    [Fact]
    public async Task Precio_de_lista_es_el_ultimo_vigente_a_la_fecha_sin_impuesto_interno()
    {
        var (db, conexion) = Armar("""
            INSERT INTO ARTICULOS VALUES ('A1', 200, 500, 0, 21, 0, 5, 1);
            INSERT INTO LISTAPRECIOS VALUES (2, 3, 0);
            INSERT INTO PRECIOS_X_LISTAPRE VALUES (2, 'A1', '2024-01-01 00:00:00', 100),
                (2, 'A1', '2024-06-01 00:00:00', 120), (2, 'A1', '2025-01-01 00:00:00', 150);
            """);
        using (conexion)
        using (db)
        {
            var precio = await new PreciosService().CalcularPrecioArticuloAsync(db, "A1", 4, 2, 1, new DateTime(2024, 7, 1));
            Assert.Equal(120m, precio);
        }
    }

    [Fact]
    public async Task Lista_sin_precio_del_articulo_da_prelis_por_el_factor_de_la_lista()
    {
        var (db, conexion) = Armar("""
            INSERT INTO ARTICULOS VALUES ('A1', 0, 80, 0, 21, 0, 0, 1);
            INSERT INTO LISTAPRECIOS VALUES (3, 1.5, 0);
            INSERT INTO PRECIOS_X_LISTAPRE VALUES (3, 'A1', '2024-01-01 00:00:00', 0);
            """);
        using (conexion)
        using (db)
        {
            var precio = await new PreciosService().CalcularPrecioArticuloAsync(db, "A1", 4, 3, 1, new DateTime(2024, 7, 1));
            Assert.Equal(120m, precio);
        }
    }

    [Fact]
    public async Task Precio_en_otra_moneda_se_convierte_con_la_ultima_cotizacion_a_la_fecha()
    {
        var (db, conexion) = Armar("""
            INSERT INTO ARTICULOS VALUES ('A1', 0, 10, 0, 21, 0, 0, 2);
            INSERT INTO COTIZACIONES VALUES (2, '2024-01-01 00:00:00', 900, 1), (2, '2024-06-01 00:00:00', 1000, 1),
                (2, '2024-09-01 00:00:00', 1100, 1);
            """);
        using (conexion)
        using (db)
        {
            // Prelis 10 in currency 2, asked in currency 1 on 1 Jul 2024: 10 x 1000.
            var precio = await new PreciosService().CalcularPrecioArticuloAsync(db, "A1", 3, null, 1, new DateTime(2024, 7, 1));
            Assert.Equal(10000m, precio);
        }
    }
}
