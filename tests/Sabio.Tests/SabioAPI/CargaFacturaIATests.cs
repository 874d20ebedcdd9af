/*
 * Tests the AI invoice-loading service against an in-memory SQLite database seeded with a pending
 * delivery note, an earlier invoice and two articles of supplier account 7. ArmarAsync first seeds
 * the database, then places the reading in a memory cache, and only then builds the service. The
 * service is given only the context factory, the options, the cache and a configuration stub;
 * every other dependency is null, so the paths under test must not reach them. Each test opens its
 * own connection and keeps it open, because a SQLite in-memory database lives only while that
 * connection does.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Invoice draft from an AI reading (CargaFacturaIAService.ImputarAsync): the lines found in the supplier's
// pending delivery note are applied to it, the rest go to the catalogue or to the supplier's usual
// article; a note is applied to the invoice the user chose.
public class CargaFacturaIATests
{
    /// <summary>
    /// Every context shares the one open connection and the alias is ignored, so the seeding
    /// context and the service's contexts all see the same in-memory database.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private sealed class Opciones : IAgentOptionsResolver
    {
        public RalbeTiaOptions Current { get; } = new();
    }

    /// <summary>
    /// The seeding context is disposed before the service is built, so the service reads only what
    /// SaveChangesAsync committed, through new contexts of its own.
    /// </summary>
    private static async Task<CargaFacturaIAService> ArmarAsync(SqliteConnection conexion, CargaFacturaLecturaDTO lectura)
    {
        var fabrica = new Fabrica(conexion);
        using (var db = fabrica.CreateDbContext("EMP"))
        {
            db.Database.EnsureCreated();
            var hoy = DateTime.Today;
            db.Comprobantes.AddRange(new ComprobantesModel { Codigo = "REM", Descri = "Remito", Tabla = "MOVNOCONTABLES" },
                new ComprobantesModel { Codigo = "FCP", Descri = "Factura compra", Tabla = "MOVCONTABLES", Tipo = 2 });
            // Pending delivery note 20 of account 7, dated three days back; its line below carries
            // Numint 200, the value the first test expects as NumintOrigen for the matched line.
            db.Movnocontables.Add(new MovnocontablesModel { Numint = 20, Compro = "REM", Fecha = hoy.AddDays(-3), Ctacte = 7, Nrocom = "000100000003X" });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 200, Numero = 20, Codart = "A1", Descri = "Tornillo", Cantid = 10, Preuni = 100, Ctrcom = 200 });
            // Earlier invoice 55 of the same account, forty days back. Its line with G1 is the
            // article the first test expects the unmatched line to fall on, and 55 is the invoice
            // the second test applies the note to.
            db.Movcontables.Add(new MovcontablesModel { Asient = 55, Compro = "FCP", Ctacte = 7, Fecha = hoy.AddDays(-40), Nrocom = "000200000009A", Total = 121 });
            db.Detmovcontables.Add(new DetmovcontablesModel { Asient = 55, Reglon = 1, Codart = "G1", Descri = "Gastos varios", Cantid = 1 });
            db.Articulos.AddRange(new ArticulosModel { Codigo = "A1", Descri = "Tornillo" }, new ArticulosModel { Codigo = "G1", Descri = "Gastos varios" });
            // Columns the rows above leave empty get the empty value of their type (NOT NULL in the model).
            foreach (var p in db.ChangeTracker.Entries().SelectMany(e => e.Properties).Where(p => p.CurrentValue == null && !p.Metadata.IsNullable))
                p.CurrentValue = p.Metadata.ClrType == typeof(string) ? "" : Activator.CreateInstance(Nullable.GetUnderlyingType(p.Metadata.ClrType) ?? p.Metadata.ClrType);
            await db.SaveChangesAsync();
        }
        // The non-accounting configuration stub returns the rule text "REM->FCP". With it, the FCP
        // reading gets a "regla" line against the REM note and the NCP reading gets none.
        var config = ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["GetConfigComprobanteNoContableAsync"] = _ => Task.FromResult(new ComprobanteNoContableConfigDTO { ReglasComprobantes = "REM->FCP" }),
        });
        var cache = new MemoryCache(new MemoryCacheOptions());
        // The key ends in the alias "EMP" and user "ana", the same values both tests pass to
        // ImputarAsync; the cached value is a list holding the one reading.
        cache.Set("carga-factura:lectura:EMP:ana", new List<CargaFacturaLecturaDTO> { lectura });
        return new CargaFacturaIAService(null!, null!, null!, new Opciones(), fabrica, cache, null!, config, null!, null!);
    }

    /// <summary>
    /// The paper total is 544.5 = (4 × 100 + 1 × 50) × 1.21, the net of both lines at 21% IVA.
    /// </summary>
    private static CargaFacturaLecturaDTO Lectura(string compro) => new()
    {
        CodigoComprobante = compro, CuentaProveedor = 7, PuedeContinuar = true, MonedaErp = 1, Total = 544.5m, NombreArchivo = "f.pdf",
        Renglones =
        [
            new CargaFacturaRenglonDTO { Descripcion = "Tornillo", Cantidad = 4, PrecioUnitario = 100, AlicuotaIva = 21 },
            new CargaFacturaRenglonDTO { Descripcion = "Flete", Cantidad = 1, PrecioUnitario = 50, AlicuotaIva = 21 },
        ],
    };

    [Fact]
    public async Task La_factura_aplica_al_remito_pendiente_y_lo_demas_va_al_articulo_habitual()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        var servicio = await ArmarAsync(conexion, Lectura("FCP"));

        var preview = await servicio.ImputarAsync("EMP", "ana", null!, CancellationToken.None);

        Assert.True(preview.Success, preview.Error);
        Assert.Equal(new[] { ("A1", "regla", 4m, 400m, 200), ("G1", "generico", 1m, 50m, 0) },
            preview.Imputaciones.Select(i => (i.Codart, i.Origen, i.Cantidad, i.Neto, i.NumintOrigen)));
        Assert.Equal(2, preview.Draft.Lineas.Count);
        // The net of 450 at 21% gives 544.5, the reading's own total, so no difference with the
        // paper is expected.
        Assert.Equal(0, preview.DiferenciaConElPapel);
        Assert.Empty(preview.Draft.Aplicaciones);
    }

    [Fact]
    public async Task La_nota_se_aplica_a_la_factura_elegida()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        var servicio = await ArmarAsync(conexion, Lectura("NCP"));

        // asientoAsociado 55 names the invoice chosen for the note.
        var preview = await servicio.ImputarAsync("EMP", "ana", null!, CancellationToken.None, asientoAsociado: 55);

        Assert.True(preview.Success, preview.Error);
        var aplicacion = Assert.Single(preview.Draft.Aplicaciones);
        // The whole 544.5 of the reading is applied to invoice 55.
        Assert.Equal((55, 544.5m), (aplicacion.AsientoDestino, aplicacion.Monto));
        Assert.DoesNotContain(preview.Imputaciones, i => i.Origen == "regla");
    }
}
