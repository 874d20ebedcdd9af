/*
 * Servicio seeds an in-memory SQLite database with reports, their files and inputs, menu entries
 * and the menu tree. It returns ReportesIAService with only the factory set. The search and
 * ArmarPropuestaAsync are checked against that data, including refusals that need no further
 * dependency. The last test widens the schema and supplies a DispatchProxy for
 * IExportacionesAdminService to exercise editing an existing report.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// ReportesIAService for the reports agent: the neighbour search scores the company's reports by the request's
// words (name, description, menu label), leaves system reports out and carries each one's menu entry, route,
// inputs and SQL; legal packs and oversized SQL are refused before any database work.
public class ReportesIATests
{
    /// <summary>
    /// Every alias gets a context on the same open connection, so the seeded in-memory tables stay
    /// reachable.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static ReportesIAService Servicio(SqliteConnection conexion)
    {
        conexion.Open();
        using var cmd = conexion.CreateCommand();
        // Report 1 has SISTEMA 0, report 2 has NULL and report 3 has 1. USECASE VTACLI opens
        // frmExportaciones with nroexportacion=1, so it links to report 1 under branch VENTAS,
        // whose parent in ARBOL is INFORMES.
        cmd.CommandText = """
            CREATE TABLE EXPORTACIONES (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, DESCRI TEXT, SISTEMA INTEGER);
            CREATE TABLE DETEXPORTACIONES (NUMERO INTEGER PRIMARY KEY, NUMEXP INTEGER, NOMBRE TEXT, SQL TEXT);
            CREATE TABLE ENTRADAEXPORTACIONES (NUMERO INTEGER PRIMARY KEY, NUMEXP INTEGER, NOMBRE TEXT, KEY TEXT, TIPO TEXT, TABLAFO TEXT, CAMPFO TEXT, OPCION INTEGER, VALDEF TEXT);
            CREATE TABLE USECASE (CODIGO TEXT PRIMARY KEY, LABEL TEXT, FORMUL TEXT, PARAME TEXT, RAMA TEXT, ESNODO INTEGER, OCULTA INTEGER);
            CREATE TABLE ARBOL (CODIGO TEXT PRIMARY KEY, LABEL TEXT, PADRE TEXT, OCULTA INTEGER);
            INSERT INTO EXPORTACIONES VALUES (1, 'Ventas por cliente', 'Ventas del mes por cliente', 0), (2, 'Ventas por vendedor', 'Ventas por vendedor', NULL), (3, 'Ventas por cliente interno', 'Interno', 1);
            INSERT INTO DETEXPORTACIONES VALUES (10, 1, 'ventas.xlsx', 'SELECT * FROM FACTURAS'), (11, 3, 'interno.xlsx', 'SELECT 1');
            INSERT INTO ENTRADAEXPORTACIONES VALUES (100, 1, 'Desde', 'DESDE', '30', NULL, NULL, 0, NULL);
            INSERT INTO USECASE VALUES ('VTACLI', 'Ventas x cliente', 'frmExportaciones', 'nroexportacion=1', 'VENTAS', 1, 0);
            INSERT INTO ARBOL VALUES ('INFORMES', 'Informes', '', 0), ('VENTAS', 'Ventas', 'INFORMES', 0);
            """;
        cmd.ExecuteNonQuery();
        // The other three dependencies are null, so only paths that need just the database can run
        // against this service.
        return new ReportesIAService(new Fabrica(conexion), null!, null!, null!);
    }

    [Fact]
    public async Task La_busqueda_ordena_por_puntaje_sin_los_del_sistema_y_trae_menu_entradas_y_sql()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        var servicio = Servicio(conexion);

        var res = await servicio.BuscarInformeBaseAsync("test", "ventas cliente", CancellationToken.None);

        // Report 3's name holds both words too, but its SISTEMA 1 keeps it out; report 2, with
        // NULL, stays and ranks after report 1.
        Assert.Equal(new[] { 1, 2 }, res.Candidatos.Select(c => c.Numero));
        var primero = res.Candidatos[0];
        Assert.Equal("VTACLI", primero.CodigoUseCase);
        // The label joins the tree path from INFORMES down to VENTAS with '›'.
        Assert.Equal("Informes › Ventas", primero.RamaLabel);
        Assert.Equal("SELECT * FROM FACTURAS", primero.Sql);
        // Report 1 has the only ENTRADAEXPORTACIONES row.
        Assert.Equal("DESDE", Assert.Single(primero.Entradas).Key);
        Assert.Contains("puntaje 16", primero.Motivo);
        var rama = Assert.Single(res.RamasConInformes);
        // VENTAS is the only branch holding a report entry, and it holds one.
        Assert.Equal(("VENTAS", "Informes › Ventas", 1), (rama.Codigo, rama.Label, rama.Informes));
        Assert.Null(res.Advertencia);
    }

    [Fact]
    public async Task Un_pack_legal_no_se_busca_ni_se_arma_desde_el_chat()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        var servicio = Servicio(conexion);

        var res = await servicio.BuscarInformeBaseAsync("test", "libro iva digital de ventas", CancellationToken.None);
        var (propuesta, error) = await servicio.ArmarPropuestaAsync("test", new InformePropuestaDTO { Nombre = "Libro IVA ventas", Sql = "SELECT 1" }, CancellationToken.None);

        // The search yields no candidates even though its words could match, and the proposal
        // below is refused with the same pack name.
        Assert.True(res.PackLegal);
        Assert.Contains("Libro IVA Digital", res.MotivoPackLegal);
        Assert.Empty(res.Candidatos);
        Assert.Null(propuesta);
        Assert.Contains("Libro IVA Digital", error);
    }

    [Fact]
    public async Task Un_sql_de_mas_de_10242_caracteres_se_rechaza()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        var servicio = Servicio(conexion);

        // The SQL is 7 + 10240 = 10247 characters, above the 10242 limit.
        var (propuesta, error) = await servicio.ArmarPropuestaAsync("test", new InformePropuestaDTO { Nombre = "Ventas", Sql = "SELECT " + new string('x', 10240) }, CancellationToken.None);

        Assert.Null(propuesta);
        Assert.StartsWith("El SQL supera 10242 caracteres", error);
    }

    // El informe 1 con su único archivo, y una prueba de SQL que sale bien.
    public class Exportaciones : DispatchProxy
    {
        /// <summary>
        /// DetalleAsync yields report 1 with its single file. Every other call yields a Task of a
        /// preview response with Ok set, whatever that method's return type.
        /// </summary>
        protected override object? Invoke(MethodInfo? metodo, object?[]? args) => metodo!.Name == "DetalleAsync"
            ? Task.FromResult<ExportacionDetalleDTO?>(new ExportacionDetalleDTO { Numero = 1, Nombre = "Ventas por cliente", Archivos = { new ArchivoExportacionDTO { Numero = 10, Numexp = 1, Tipo = 3, Sql = "SELECT 1" } } })
            : Task.FromResult(new SqlReportePreviewResponseDTO { Ok = true });
    }

    [Fact]
    public async Task La_edicion_lleva_el_acceso_del_menu_del_mismo_informe()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        Servicio(conexion);
        using (var cmd = conexion.CreateCommand())
        {
            // For this test only, the schema adds ARBOL ORDEN and ACTIVO, several EXPORTACIONES
            // and DETEXPORTACIONES columns defaulting to 0, and the SALIDAEXPORTACIONES table.
            cmd.CommandText = "ALTER TABLE ARBOL ADD COLUMN ORDEN INTEGER DEFAULT 1; ALTER TABLE ARBOL ADD COLUMN ACTIVO INTEGER DEFAULT 1; " +
                string.Concat("FASTRE TIPREP PARNOC PARCON CONCHK ISMODI EDICAM COMBEXP".Split(' ').Select(c => $"ALTER TABLE EXPORTACIONES ADD COLUMN {c} DEFAULT 0; ")) +
                string.Concat("ARCHIV TIPO SEPARA SINCAB".Split(' ').Select(c => $"ALTER TABLE DETEXPORTACIONES ADD COLUMN {c} DEFAULT 0; ")) +
                "CREATE TABLE SALIDAEXPORTACIONES (NUMERO INTEGER PRIMARY KEY, NUMDET INTEGER, CAMPO TEXT, NOMBRE TEXT, TIPO TEXT, DESDE INTEGER, HASTA INTEGER, ORDEN INTEGER, FORMAT TEXT);";
            cmd.ExecuteNonQuery();
        }
        // The service from Servicio is discarded; this one shares its connection and adds the
        // proxy.
        var servicio = new ReportesIAService(new Fabrica(conexion), DispatchProxy.Create<IExportacionesAdminService, Exportaciones>(), null!, null!);

        // The request gives only the report number and new SQL. The expected menu data is
        // VTACLI's, whose parameter points to report 1.
        var (propuesta, error) = await servicio.ArmarPropuestaAsync("test", new InformePropuestaDTO { NumeroEditar = 1, Sql = "SELECT 2" }, CancellationToken.None);

        Assert.Null(error);
        Assert.Equal(("VTACLI", "Ventas x cliente", "VENTAS", "Informes › Ventas"), (propuesta.CodigoUseCase, propuesta.LabelUseCase, propuesta.Rama, propuesta.RamaLabel));
    }
}
