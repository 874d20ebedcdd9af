/*
 * Rebuilds one Firebird database and takes it through several services in sequence.
 * PlaygroundAjustes runs first on the empty database; after raw inserts, ImplementacionesService
 * and the PlaygroundAjustes summary run; last, ComprobantesAdminService creates three document
 * types, checked with a direct query. Every service reads through Fabrica, which opens the same
 * file whatever alias it gets, so each step sees the rows the earlier ones wrote. The order is
 * required: the first assertion needs a database with no documents, and the last check needs the
 * USECASE rows seeded in between.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Playground;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Implementaciones;
using SabioAPI.Services.Playground;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// The EF Firebird provider (stubs/FirebirdSql.EntityFrameworkCore.Firebird) on the CI's Firebird 3 server, as FirebirdServidorTests
/// reaches it, over a database the schema tool builds: an empty list's Contains is the constant FALSE (Firebird takes no 1/0 as a
/// condition), DateTime's Year/Month (EXTRACT), Today and AddDays and string.Substring (SUBSTRING ... FROM start + 1) are translated.
/// </summary>
public class FirebirdProveedorTests
{
    /// <summary>
    /// A single fixed file name; the environment rules are the same as the other Firebird tests:
    /// host and user have defaults, while the folder and password must be set.
    /// </summary>
    private static string Cadena => VolcadoEsquema.Cadena(
        (Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost") + ":" + Path.Combine(
            Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."),
            "sabio_test_fbx_proveedor.fdb"),
        Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA",
        Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? throw new InvalidOperationException("Falta ISC_PASSWORD (.ci/run)."));

    // SabioDbContextFactory's Firebird context.
    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias and builds its options with the same replaced services as the catalog
        /// test's factory.
        /// </summary>
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseFirebird(Cadena)
                .ReplaceService<Microsoft.EntityFrameworkCore.Query.IQuerySqlGeneratorFactory, InEnTandasSqlGeneratorFactory>()
                .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    [Fact]
    public async Task Implementacion_sin_cuenta_y_resumen_de_la_demo_por_mes()
    {
        // The rebuild runs before anything else, so the first call sees a freshly built database.
        await ConstruccionFirebird.ConstruirAsync(Cadena, ConstruccionFirebird.CarpetaObjetos(AppContext.BaseDirectory), reemplazar: true, CancellationToken.None);
        // The double answers "Obtener" with a demo whose Alias is the call's first argument, taken
        // from the argument array a.
        var playground = ContabilidadAsientosTests.Doble<IPlaygroundService>.Con(new()
        {
            ["Obtener"] = a => new PlaygroundDemoResponseDTO { Demo = new PlaygroundDemoDTO { Alias = (string)a![0]! } },
        });
        var ajustes = new PlaygroundAjustes(playground, null!, new Fabrica());
        // The freshly built database has no documents, so alignment returns the message saying
        // there are no dates to shift.
        Assert.Equal("No tiene comprobantes: no hay fechas que correr.", await ajustes.AlinearAhoraAsync("demo", CancellationToken.None));

        await using (var cn = new FbConnection(Cadena))
        {
            // One connection runs the constraint drop, the inserts into MOVCONTABLES on 15
            // September and 2 November 2026, the implementation without an account, two TIPOCOM
            // rows, and two USECASE menu entries.
            await cn.OpenAsync();
            // Two entries without their masters: MOVCONTABLES' foreign keys go first.
            foreach (var sql in new[]
            {
                "EXECUTE BLOCK AS DECLARE n VARCHAR(63); BEGIN FOR SELECT TRIM(RDB$CONSTRAINT_NAME) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME = 'MOVCONTABLES' "
                    + "AND RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' INTO :n DO EXECUTE STATEMENT 'ALTER TABLE MOVCONTABLES DROP CONSTRAINT ' || :n; END",
                "INSERT INTO MOVCONTABLES (ASIENT, UNINEG, FECHA, COMPRO, NROCOM, CTACTE, FORPAG, TOTAL, NUMTIT, MONEDA) VALUES (1, 1, '2026-09-15', 'FAC', '1', 1, 1, 100, 1, 1)",
                "INSERT INTO MOVCONTABLES (ASIENT, UNINEG, FECHA, COMPRO, NROCOM, CTACTE, FORPAG, TOTAL, NUMTIT, MONEDA) VALUES (2, 1, '2026-11-02', 'FAC', '2', 1, 1, 100, 1, 1)",
                "INSERT INTO IMPLEMENTACIONES (NUMERO, NOMBRE, ESTADO, FECALTA) VALUES (1, 'Sin cuenta SA', 'CURSO', CURRENT_TIMESTAMP)",
                "INSERT INTO TIPOCOM (NUMERO, NOMBRE) SELECT 1, 'Ventas' FROM RDB$DATABASE UNION ALL SELECT 2, 'Compras' FROM RDB$DATABASE",
                "INSERT INTO USECASE (CODIGO, DESCRI, RAMA, NODO, LABEL, ESNODO, FORMUL) SELECT 'COMPRO-AAA', 'Compra', 'COMPRAS', 'COMPRO-AAA', 'A', 0, 'frmVenCom' "
                    + "FROM RDB$DATABASE UNION ALL SELECT 'COMPRO-FAA', 'Factura', 'VENTAS', 'COMPRO-FAA', 'F', 0, 'frmVenCom' FROM RDB$DATABASE",
            })
                await new FbCommand(sql, cn).ExecuteNonQueryAsync();
        }

        // Neither an account nor an implementer: both lookups get an empty list.
        var lista = await new ImplementacionesService(new Fabrica(), null, null, null, null, null, null, null, null, null).ListarAsync("fb");
        // ListarAsync must succeed even though the implementation has no account or implementer,
        // and it returns the implementation's NOMBRE as Cliente.
        Assert.True(lista.Success, lista.Error?.Detail);
        Assert.Equal("Sin cuenta SA", Assert.Single(lista.Implementaciones).Cliente);

        var resumen = await ajustes.ResumenAsync("demo", CancellationToken.None);
        Assert.True(resumen.Success, resumen.Error?.Detail);
        // The summary covers the six months from June to November.
        Assert.Equal(new[] { 6, 7, 8, 9, 10, 11 }, resumen.PorMes.Select(m => m.Mes.Month));
        // The two entries dated 15 September and 2 November give the 1s in the fourth and sixth
        // months; every other month has 0.
        Assert.Equal(new[] { 0, 0, 0, 1, 0, 1 }, resumen.PorMes.Select(m => m.Contables));

        // A new sales document type copies the menu entry of one of its Tipo: USECASE joined to COMPROBANTES on Codigo.Substring(7).
        var admin = new ComprobantesAdminService(new Fabrica(),
            new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "fb")])) } },
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) }),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()));
        // AAA is a purchase type (Tipo 2); FAA and FAB are sales types (Tipo 1). "COMPRO-" has
        // seven characters, so Substring(7) of COMPRO-FAA is FAA, and that links the seeded menu
        // entry to its type.
        foreach (var (codigo, tipo) in new[] { ("AAA", (short)2), ("FAA", (short)1), ("FAB", (short)1) })
        {
            // Every type is created with the same fields apart from Codigo, Descri and Tipo.
            var alta = await admin.CrearAsync(new ComprobanteTipoDTO { Codigo = codigo, Descri = "Tipo " + codigo, Signo = "+", Tipo = tipo, Sigstk = "+", Tabla = "MOVCONTABLES",
                Libiva = 1, Detall = 1, Aplica = 1, Forpag = 1, Tipnum = 2 });
            Assert.True(alta.Success, alta.Error?.Detail);
        }
        await using (var cn = new FbConnection(Cadena))
        {
            await cn.OpenAsync();
            // FAB has no menu entry of its own, so it must take the VENTAS branch from FAA, its
            // sales sibling, rather than COMPRAS from AAA. TRIM removes any padding in RAMA.
            Assert.Equal("VENTAS", await new FbCommand("SELECT TRIM(RAMA) FROM USECASE WHERE CODIGO = 'COMPRO-FAB'", cn).ExecuteScalarAsync());
        }
    }
}
