using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.TiendaActividad;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Los eventos de la tienda como oraciones (TiendaActividadTextos.EventosAsync): el artículo por su
// descripción, la cuenta por su nombre, y quien actuó es el vendedor cuando la visita fue suya.
public class TiendaActividadTests
{
    [Fact]
    public async Task Describe_el_evento_con_el_articulo_y_quien_lo_hizo()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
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

        var filas = await TiendaActividadTextos.EventosAsync(db, eventos, visitas);

        Assert.Equal("Agregó 2,5 × Tornillo 10 mm", filas[0].Descripcion);
        Assert.Equal("Ferretería Sur", filas[0].Quien);
        Assert.Equal("Trabaja con Ferretería Sur", filas[1].Descripcion);
        Assert.Equal("Marta", filas[1].Quien);
    }
}
