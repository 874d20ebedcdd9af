/*
 * Runs ImplementacionesService on an in-memory SQLite database whose tables and rows come from raw
 * SQL. The factory hands the service contexts that share one open connection, so the service reads
 * exactly those rows. One test checks the listing order and each row's step data. The other checks
 * that saving an edit writes a log entry for the changed field only.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.Implementaciones;

namespace Sabio.Tests.SabioAPI;

// Lista de implementaciones (ImplementacionesService.ListarAsync): primero las pedidas, después las
// abiertas y al final las cerradas, cada grupo de la más nueva a la más vieja; cada fila con sus
// pasos y el paso en curso.
public class ImplementacionesTests
{
    /// <summary>
    /// The alias is ignored; every context shares the caller's connection, since a ":memory:"
    /// database lives only while its connection stays open.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task Lista_pedidas_primero_y_cada_una_con_su_paso_en_curso()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // There is one implementation per state: 1 is CERRADA, 2 is CURSO and 3 is PEDIDA.
            // Only number 2 has steps, an account and an implementer.
            cmd.CommandText =
                "CREATE TABLE IMPLEMENTACIONES (NUMERO INTEGER, NOMBRE TEXT, CUENTA INTEGER, CONTACTO TEXT, ESTADO TEXT, ORIGEN TEXT, PLANTILLA TEXT, SUBPLANTILLA TEXT, MOTOR TEXT, ALIAS TEXT, IMPLEMENTADOR INTEGER, TICKET INTEGER, TIPOPLAN INTEGER, FECALTA TEXT, FECSALIDA TEXT, PEDIDO TEXT, USUARI INTEGER, CUIT TEXT);"
                + "CREATE TABLE IMPL_PASOS (IMPLEM INTEGER, PASO INTEGER, ESTADO TEXT, DESDE TEXT, HASTA TEXT);"
                + "CREATE TABLE CUENTAS (NUMINT INTEGER, NOMBRE TEXT, CUIT TEXT);"
                + "CREATE TABLE USUARIOS (NUMERO INTEGER, NOMBRE TEXT);"
                + "INSERT INTO IMPLEMENTACIONES (NUMERO, NOMBRE, CUENTA, ESTADO, ORIGEN, IMPLEMENTADOR, FECALTA) VALUES"
                + " (1, 'Cerrada SA', NULL, 'CERRADA', 'EQUIPO', NULL, '2026-01-05 00:00:00'),"
                + " (2, 'Curso SA', 7, 'CURSO', 'EQUIPO', 3, '2026-02-01 00:00:00'),"
                + " (3, 'Pedida SA', NULL, 'PEDIDA', 'LANDING', NULL, '2026-01-10 00:00:00');"
                + "INSERT INTO IMPL_PASOS VALUES (2, 1, 'HECHO', '2026-02-01 00:00:00', '2026-02-03 00:00:00'), (2, 2, 'HECHO', '2026-02-03 00:00:00', '2026-02-05 00:00:00'), (2, 3, 'CURSO', '2026-02-05 00:00:00', NULL), (2, 4, 'PENDIENTE', NULL, NULL);"
                + "INSERT INTO CUENTAS VALUES (7, 'Curso Sociedad Anonima ', '20-11111111-2');"
                + "INSERT INTO USUARIOS VALUES (3, 'Ana');";
            cmd.ExecuteNonQuery();
        }
        // Only the factory is given; the other dependencies are null, and ListarAsync completes
        // without touching them.
        var servicio = new ImplementacionesService(new Fabrica(conexion), null, null, null, null, null, null, null, null, null);

        var r = await servicio.ListarAsync("EMP");

        Assert.True(r.Success);
        // Requested ones come first (3), then open ones (2), then closed ones (1), matching the
        // order the service promises.
        Assert.Equal(new[] { 3, 2, 1 }, r.Implementaciones.Select(i => i.Numero));
        var curso = r.Implementaciones[1];
        // Step 3 is the one in state CURSO, so it is the current step. Its name "Relevamiento" is
        // supplied by the service, since IMPL_PASOS has no name column.
        Assert.Equal(3, curso.PasoActual);
        Assert.Equal(new[] { 1, 2, 3, 4 }, curso.Pasos.Select(p => p.Paso));
        Assert.Equal("Relevamiento", curso.Pasos[2].Nombre);
        // The account name is stored with a trailing space and must come back trimmed.
        Assert.Equal("Curso Sociedad Anonima", curso.CuentaNombre);
        // The implementer's name comes from USUARIOS, found through IMPLEMENTADOR 3.
        Assert.Equal("Ana", curso.ImplementadorNombre);
    }

    [Fact]
    public async Task Guardar_anota_en_la_bitacora_el_valor_nuevo_como_el_de_ahora()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // The starting contact equals the one later sent, so only the name differs.
            cmd.CommandText =
                "CREATE TABLE IMPLEMENTACIONES (NUMERO INTEGER, NOMBRE TEXT, CUENTA INTEGER, CONTACTO TEXT, ESTADO TEXT, ORIGEN TEXT, PLANTILLA TEXT, SUBPLANTILLA TEXT, MOTOR TEXT, ALIAS TEXT, IMPLEMENTADOR INTEGER, TICKET INTEGER, TIPOPLAN INTEGER, FECALTA TEXT, FECSALIDA TEXT, PEDIDO TEXT, USUARI INTEGER, CUIT TEXT);"
                + "CREATE TABLE IMPL_EVENTOS (NUMERO INTEGER, IMPLEM INTEGER, FECHA TEXT, TIPO TEXT, DETALLE TEXT, USUARI INTEGER);"
                + "INSERT INTO IMPLEMENTACIONES (NUMERO, NOMBRE, CONTACTO, ESTADO, ORIGEN, FECALTA) VALUES (1, 'Almacén Sur', 'viejo@example.com', 'CURSO', 'EQUIPO', '2026-01-05 00:00:00');";
            cmd.ExecuteNonQuery();
        }
        // The sequence double answers 5 to every GetNextAsync call, giving the new event row its
        // number.
        var servicio = new ImplementacionesService(new Fabrica(conexion),
            ContabilidadAsientosTests.Doble<global::SabioAPI.Interfaces.IPkSequenceService>.Con(new() { ["GetNextAsync"] = _ => Task.FromResult(5) }), null, null, null, null, null, null, null, null);

        await servicio.GuardarAsync("EMP", 1, new() { Nombre = "Almacén del Sur", Contacto = "viejo@example.com" }, 0, default);

        using var leer = conexion.CreateCommand();
        leer.CommandText = "SELECT DETALLE FROM IMPL_EVENTOS";
        // Only the changed field is logged, and the message quotes the new value.
        Assert.Equal("Cambió el nombre (ahora: Almacén del Sur).", leer.ExecuteScalar());
    }
}
