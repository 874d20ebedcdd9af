/*
 * Each test gets its own in-memory SQLite database: Servicio opens the caller's connection,
 * creates a small masters schema, seeds it and returns the service with a factory tied to that one
 * connection, and the test's using disposes it. The first four tests query the seeded rows through
 * BuscarCuentasAsync and RadiografiaVendedorAsync. The last test keeps only the schema, adds a
 * column, and drives MaestrosAdminService with dictionary-built doubles. This lets it check that
 * saving stops before ICuentasService.GrabarABMAsync is reached.
 */
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// MaestrosIAService reading the accounts and salespeople masters: the account card carries the names
// of its codes and whether it enters the portal, a mail another account logs in with is flagged,
// and a salesperson's card counts the accounts of its portfolio.
public class MaestrosIATests
{
    /// <summary>
    /// Every alias gets a new context on the same open connection; an in-memory SQLite database
    /// disappears when its connection closes, so sharing it keeps the seeded tables visible to each
    /// context the service creates.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// Callers pass a new, closed connection and own its disposal; Servicio opens it and leaves it
    /// open for the factory.
    /// </summary>
    private static MaestrosIAService Servicio(SqliteConnection conexion)
    {
        conexion.Open();
        using var cmd = conexion.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, TIPO INTEGER, NUMERO INTEGER, NOMBRE TEXT, DENOMI TEXT, CUIT TEXT, REGIVA INTEGER, VENDED INTEGER, LOCALI INTEGER, MAIL TEXT, PERMISO INTEGER, LIMCTA TEXT, HABILI INTEGER, PASSWD TEXT);
            CREATE TABLE TIPOCUENTA (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, ESDEUD INTEGER);
            CREATE TABLE REGIVA (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
            CREATE TABLE LOCALIDADES (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
            CREATE TABLE USUARIOS (NUMERO INTEGER PRIMARY KEY, LOGIN TEXT);
            CREATE TABLE MOVCONTABLES (CTACTE INTEGER, FECHA TEXT);
            CREATE TABLE PORTALES_BANCARIOS (PB_ID INTEGER PRIMARY KEY, CTA_WEB TEXT, NUMINT INTEGER);
            CREATE TABLE VENDEDORES (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, MAIL TEXT, PASSWD TEXT, CATEGO TEXT, ZONA TEXT, TAREA TEXT, PRODUC TEXT, ESTATUS TEXT, BAJA TEXT, USUARI INTEGER, PERMISO INTEGER, FACTOR TEXT, FECING TEXT, ACTIVO TEXT, DESHAB INTEGER, FORMU1 TEXT, FORMU2 TEXT);
            INSERT INTO TIPOCUENTA VALUES (1, 'CLIENTES', 1), (2, 'PROVEEDORES', 0);
            INSERT INTO REGIVA VALUES (1, 'RESP. INSCRIPTO');
            INSERT INTO LOCALIDADES VALUES (7, 'ROSARIO');
            INSERT INTO USUARIOS VALUES (9, 'web');
            INSERT INTO CUENTAS VALUES (1, 1, 101, 'ANA SRL', 'ANA', '30-1', 1, 5, 7, 'ana@x.com', 9, '1000', 0, 'clave'),
                                       (2, 2, 201, 'ANALIA PROVEEDORA', NULL, NULL, 1, 5, 7, 'analia@x.com', 9, '0', 0, 'clave'),
                                       (3, 1, 301, 'BETO', NULL, NULL, 1, 0, 7, NULL, 9, '0', 0, NULL);
            INSERT INTO MOVCONTABLES VALUES (1, '2026-01-10 00:00:00'), (1, '2026-02-20 00:00:00');
            INSERT INTO PORTALES_BANCARIOS VALUES (4, 'ANA@X.COM ', 3), (5, 'ventas@ana.com', 1);
            INSERT INTO VENDEDORES VALUES (5, 'PEDRO', 'pedro@x.com', NULL, NULL, 'NORTE', NULL, NULL, NULL, NULL, NULL, 9, NULL, NULL, NULL, 0, NULL, NULL);
            """;
        cmd.ExecuteNonQuery();
        // The six remaining dependencies are null, so these tests pass only while the paths they
        // take touch nothing but the factory.
        return new MaestrosIAService(new Fabrica(conexion), null!, null!, null!, null!, null!, null!);
    }

    [Fact]
    public async Task Buscar_cuentas_da_la_ficha_con_los_nombres_y_el_portal_solo_a_las_deudoras()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        // "ana" matches ANA SRL and ANALIA PROVEEDORA but not BETO, and the expected order is by
        // name.
        var (cuentas, error) = await Servicio(conexion).BuscarCuentasAsync("EMP", "ana", null, false, 10, operadorSupervisor: true);

        Assert.Null(error);
        Assert.Equal(["ANA SRL", "ANALIA PROVEEDORA"], cuentas.Select(c => c.Nombre));
        var ana = cuentas[0];
        // Each name comes from the seeded codes: TIPO 1 gives CLIENTES, VENDED 5 gives PEDRO,
        // LOCALI 7 gives ROSARIO, PERMISO 9 gives the USUARIOS login 'web', and the two
        // MOVCONTABLES rows of account 1 give 2.
        Assert.Equal(("CLIENTES", "PEDRO", "ROSARIO", "web", 2), (ana.Tipo, ana.Vendedor, ana.Localidad, ana.PlantillaWeb, ana.Movimientos));
        Assert.True(ana.EntraAlPortal);
        // Account 2 is type 2, whose ESDEUD is 0, so it stays out of the portal and gets the
        // non-debtor reason.
        Assert.False(cuentas[1].EntraAlPortal);
        Assert.StartsWith("el tipo de cuenta no es deudor", cuentas[1].MotivoSinPortal);
    }

    [Fact]
    public async Task El_mail_con_el_que_entra_otra_cuenta_a_un_portal_se_avisa()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        var (cuentas, _) = await Servicio(conexion).BuscarCuentasAsync("EMP", "ana srl", null, false, 10, operadorSupervisor: true);

        Assert.StartsWith("El mail lo usa la cuenta #3 en el portal #4", Assert.Single(cuentas).EnPortalTieneCuenta);
    }

    [Fact]
    public async Task La_cuenta_con_la_que_entra_un_portal_se_marca_por_su_numero_interno()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        var (cuentas, _) = await Servicio(conexion).BuscarCuentasAsync("EMP", "ana srl", null, false, 10, operadorSupervisor: true);

        // Portal 5 has a different mail but NUMINT 1, which is ANA SRL's internal number, so the
        // flag can only come from the number.
        Assert.True(Assert.Single(cuentas).SePuedeIngresarPortal);
    }

    [Fact]
    public async Task Radiografia_de_vendedor_por_numero_cuenta_su_cartera()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        // Cartera 2 counts accounts 1 and 2, whose VENDED is 5. The salesperson's PASSWD is NULL,
        // which gives the reason checked below.
        var (vendedor, error, _) = await Servicio(conexion).RadiografiaVendedorAsync("EMP", "5", operadorSupervisor: true);

        Assert.Null(error);
        Assert.Equal(("PEDRO", 2, "NORTE", "web"), (vendedor.Nombre, vendedor.Cartera, vendedor.Zona, vendedor.PlantillaWeb));
        Assert.False(vendedor.EntraAlPortal);
        Assert.Equal("no tiene clave", vendedor.MotivoSinPortal);
    }

    [Fact]
    public async Task Una_cuenta_nueva_sin_nombre_no_se_graba_con_el_nombre_del_molde()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        // The returned service is discarded; the call only opens the connection and builds the
        // schema.
        Servicio(conexion);
        // TIPOCUENTA gets a CUENTA column here, beyond the schema the other tests share.
        using (var cmd = conexion.CreateCommand()) { cmd.CommandText = "ALTER TABLE TIPOCUENTA ADD COLUMN CUENTA TEXT"; cmd.ExecuteNonQuery(); }
        CuentaABMGrabarRequestDTO? grabada = null;
        // The template detail carries the name BETO, and GrabarABMAsync records its request in
        // grabada, so any attempt to save becomes visible.
        var cuentas = ContabilidadAsientosTests.Doble<ICuentasService>.Con(new()
        {
            ["ObtenerDetalleABMAsync"] = _ => Task.FromResult<CuentaABMDetalleDTO?>(new CuentaABMDetalleDTO { NOMBRE = "BETO" }),
            ["GrabarABMAsync"] = a => { grabada = (CuentaABMGrabarRequestDTO)a![0]!; return Task.FromResult(new CuentaABMResponseDTO()); },
        });
        // The permission guard double has no methods configured.
        var admin = new MaestrosAdminService(new HttpContextAccessor(), new Fabrica(conexion), ContabilidadAsientosTests.Doble<IAbmPermisoGuard>.Con(new()), cuentas);

        // The request has a type and CUIT but no name.
        var (error, _) = await admin.GrabarCuentaAsync("EMP", new CuentaGrabarRequestDTO { Tipo = 1, Cuit = "30-2" });

        Assert.NotNull(error);
        // A save that copied BETO from the template would have set grabada, so the error must come
        // before GrabarABMAsync.
        Assert.Null(grabada);
    }
}
