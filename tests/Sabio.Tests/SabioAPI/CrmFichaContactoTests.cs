/*
 * Tests CRMFichaContactoService.ObtenerAsync on in-memory SQLite, where contact 50 is linked to
 * company 10. Plan line ERP1P is active, billing 1000 and allowing one seat and one branch. ERP5P
 * is stopped (PARADO 1), so it counts for nothing. Non-internal devices A and B were used at
 * branches 1 and 2, giving two seats and two branches, both over the limit. Internal device S is
 * left out of both counts and of the last access. Its event is the newest, so the expected last
 * access is B's.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.CRM;

namespace Sabio.Tests.SabioAPI;

// Ficha de un contacto (CRMFichaContactoService): las empresas donde está agendado, con su plan activo (total
// mensual, cupo de puestos y sucursales por el código ERP<n>P) contra lo que usan sus equipos no internos.
public class CrmFichaContactoTests
{
    /// <summary>
    /// Shares the single open connection so every context sees the seeded in-memory database.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task La_empresa_agendada_trae_su_plan_activo_y_marca_el_exceso_de_puestos_y_sucursales()
    {
        // Disposed when the test ends, and the database goes with it.
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // V_CRM_EQUIPOS is created here as a plain table with the columns the service reads.
            // Amounts and quantities are stored as text.
            cmd.CommandText = """
                CREATE TABLE TIPOCUENTA (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
                CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, NOMBRE TEXT, CUIT TEXT, MOVIL TEXT, TELEFO TEXT, TIPO INTEGER);
                CREATE TABLE CRM_CONTACTOS (CUENTA INTEGER, CONTACTO INTEGER);
                CREATE TABLE CRM_EQUIPOS (ID TEXT PRIMARY KEY, INTERN INTEGER, NOMBRE TEXT);
                CREATE TABLE CRM_EQUIPOS_EVENTS (NUMERO INTEGER PRIMARY KEY, FECHAHORA TEXT, EQUIPO_ID TEXT, CUENTA INTEGER, SUCURSAL INTEGER);
                CREATE TABLE V_CRM_EQUIPOS (NUMINT INTEGER, NRO_ESTADO INTEGER, ESTADO_COMERCIAL TEXT);
                CREATE TABLE DETPLANESFAC (NUMINT INTEGER PRIMARY KEY, CTACTE INTEGER, CODART TEXT, CONCEP TEXT, CANTID TEXT, MONTO TEXT, FECVEN TEXT, PARADO INTEGER);
                CREATE TABLE CRM_DOCUMENTOS (NUMERO INTEGER PRIMARY KEY, CUENTA INTEGER, NOMBRE TEXT, DATA BLOB);
                INSERT INTO TIPOCUENTA VALUES (1, 'Clientes'), (3, 'Contacto');
                INSERT INTO CUENTAS VALUES (10, 'Ferretería Sur', '30-1', NULL, NULL, 1), (50, 'Ana', NULL, NULL, NULL, 3);
                INSERT INTO CRM_CONTACTOS VALUES (10, 50);
                INSERT INTO CRM_EQUIPOS VALUES ('A', 0, 'Caja (Centro)'), ('B', 0, 'Caja (Norte)'), ('S', 1, 'Soporte');
                INSERT INTO CRM_EQUIPOS_EVENTS VALUES (1, '2026-09-01 10:00:00', 'A', 10, 1), (2, '2026-09-03 10:00:00', 'B', 10, 2),
                    (3, '2026-09-05 10:00:00', 'S', 10, 3);
                INSERT INTO V_CRM_EQUIPOS VALUES (10, 4, 'Cliente activo');
                INSERT INTO DETPLANESFAC VALUES (1, 10, 'ERP1P', 'Licencia', '1', '1000', '2099-01-10 00:00:00', 0),
                    (2, 10, 'ERP5P', 'Licencia vieja', '1', '700', NULL, 1);
                """;
            cmd.ExecuteNonQuery();
        }
        var http = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "E")])) } };

        // Looks up contact 50; the second argument is null.
        var ficha = await new CRMFichaContactoService(new Fabrica(conexion), http).ObtenerAsync(50, null);

        Assert.True(ficha.Agendado);
        var empresa = Assert.Single(ficha.Empresas);
        Assert.Equal("Cliente activo", empresa.EstadoComercial);
        // Only the active line's 1000 counts; the stopped line's 700 is left out.
        Assert.Equal(1000m, empresa.TotalMensual);
        Assert.Equal(1, empresa.ServiciosActivos);
        // Seats used, 2 (A and B), exceed the one contracted by ERP1P.
        Assert.Equal((2, 1, true), (empresa.PuestosActivos, empresa.PuestosContratados, empresa.ExcedePuestos));
        Assert.Equal((2, 1, true), (empresa.SucursalesUsadas, empresa.SucursalesContratadas, empresa.ExcedeSucursales));
        // The next due date comes from FECVEN on the active line.
        Assert.Equal(new DateTime(2099, 1, 10), empresa.ProximoVencimiento);
        // B's event is the latest non-internal one; S's later event is excluded because S is
        // internal.
        Assert.Equal(new DateTime(2026, 9, 3, 10, 0, 0), empresa.UltimoAcceso);
    }
}
