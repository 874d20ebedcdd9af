using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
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
/// condition) and DateTime's Year/Month (EXTRACT), Today and AddDays are translated.
/// </summary>
public class FirebirdProveedorTests
{
    private static string Cadena => VolcadoEsquema.Cadena(
        (Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost") + ":" + Path.Combine(
            Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."),
            "sabio_test_fbx_proveedor.fdb"),
        Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA",
        Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? throw new InvalidOperationException("Falta ISC_PASSWORD (.ci/run)."));

    // SabioDbContextFactory's Firebird context.
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseFirebird(Cadena)
                .ReplaceService<Microsoft.EntityFrameworkCore.Query.IQuerySqlGeneratorFactory, InEnTandasSqlGeneratorFactory>()
                .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    [Fact]
    public async Task Implementacion_sin_cuenta_y_resumen_de_la_demo_por_mes()
    {
        await ConstruccionFirebird.ConstruirAsync(Cadena, ConstruccionFirebird.CarpetaObjetos(AppContext.BaseDirectory), reemplazar: true, CancellationToken.None);
        var playground = ContabilidadAsientosTests.Doble<IPlaygroundService>.Con(new()
        {
            ["Obtener"] = a => new PlaygroundDemoResponseDTO { Demo = new PlaygroundDemoDTO { Alias = (string)a![0]! } },
        });
        var ajustes = new PlaygroundAjustes(playground, null!, new Fabrica());
        Assert.Equal("No tiene comprobantes: no hay fechas que correr.", await ajustes.AlinearAhoraAsync("demo", CancellationToken.None));

        await using (var cn = new FbConnection(Cadena))
        {
            await cn.OpenAsync();
            // Two entries without their masters: MOVCONTABLES' foreign keys go first.
            foreach (var sql in new[]
            {
                "EXECUTE BLOCK AS DECLARE n VARCHAR(63); BEGIN FOR SELECT TRIM(RDB$CONSTRAINT_NAME) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME = 'MOVCONTABLES' "
                    + "AND RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' INTO :n DO EXECUTE STATEMENT 'ALTER TABLE MOVCONTABLES DROP CONSTRAINT ' || :n; END",
                "INSERT INTO MOVCONTABLES (ASIENT, UNINEG, FECHA, COMPRO, NROCOM, CTACTE, FORPAG, TOTAL, NUMTIT, MONEDA) VALUES (1, 1, '2026-09-15', 'FAC', '1', 1, 1, 100, 1, 1)",
                "INSERT INTO MOVCONTABLES (ASIENT, UNINEG, FECHA, COMPRO, NROCOM, CTACTE, FORPAG, TOTAL, NUMTIT, MONEDA) VALUES (2, 1, '2026-11-02', 'FAC', '2', 1, 1, 100, 1, 1)",
                "INSERT INTO IMPLEMENTACIONES (NUMERO, NOMBRE, ESTADO, FECALTA) VALUES (1, 'Sin cuenta SA', 'CURSO', CURRENT_TIMESTAMP)",
            })
                await new FbCommand(sql, cn).ExecuteNonQueryAsync();
        }

        // Neither an account nor an implementer: both lookups get an empty list.
        var lista = await new ImplementacionesService(new Fabrica(), null, null, null, null, null, null, null, null, null).ListarAsync("fb");
        Assert.True(lista.Success, lista.Error?.Detail);
        Assert.Equal("Sin cuenta SA", Assert.Single(lista.Implementaciones).Cliente);

        var resumen = await ajustes.ResumenAsync("demo", CancellationToken.None);
        Assert.True(resumen.Success, resumen.Error?.Detail);
        Assert.Equal(new[] { 6, 7, 8, 9, 10, 11 }, resumen.PorMes.Select(m => m.Mes.Month));
        Assert.Equal(new[] { 0, 0, 0, 1, 0, 1 }, resumen.PorMes.Select(m => m.Contables));
    }
}
