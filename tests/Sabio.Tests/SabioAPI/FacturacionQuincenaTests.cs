/*
 * Seeds an in-memory SQLite database with a current acopio remito, an older one, a purchase order
 * and the FCP applied to them. It then checks how FacturacionQuincenaService groups the remitos of
 * a period and works out the FCP balance. The data is written through one context and read back by
 * the service through Fabrica on the same open connection.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.FacturacionQuincena;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Facturación por quincena (FacturacionQuincenaService) sobre SQLite en memoria: los remitos
// pendientes del período agrupados por cantera, cuenta y obra, con el saldo de la FCP de acopio.
public class FacturacionQuincenaTests
{
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// All dependencies but the context factory are null, and the user carries only an Alias claim
    /// of demo.
    /// </summary>
    private static FacturacionQuincenaService Servicio(ISabioDbContextFactory fabrica) =>
        new(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } },
            fabrica, null!, null!, null!, null!, null!, null!, null!, null!, null!);

    [Fact]
    public async Task El_remito_de_acopio_se_agrupa_con_el_saldo_de_su_FCP_y_sin_lista_queda_bloqueado()
    {
        // The connection is opened here and stays open for the whole test, so the in-memory
        // database survives between contexts.
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        var fabrica = new Fabrica(conexion);
        var hoy = DateTime.Today;
        await using (var db = fabrica.CreateDbContext("demo"))
        {
            // Creates the whole model's schema on the shared connection.
            db.Database.EnsureCreated();
            // REM's description is what the group reports as its cantera name; OCC is the
            // purchase-order code passed as CodOcc.
            db.Comprobantes.AddRange(
                new ComprobantesModel { Codigo = "REM", Descri = "Cantera Norte", Tabla = "MOVNOCONTABLES", Tipo = 1, Afestk = true },
                new ComprobantesModel { Codigo = "OCC", Descri = "Orden de compra", Tabla = "MOVNOCONTABLES", Tipo = 1 });
            db.Cuentas.Add(new CuentasModel { Numint = 7, Tipo = 1, Nombre = "Constructora" });
            db.Obras.Add(new ObrasModel { Numint = 3, Cuenta = 7, Descri = "Edificio" });
            // Remito de hoy (contado: acopio), uno viejo ya descontado de la FCP y la orden de compra de la obra.
            db.Movnocontables.AddRange(
                new MovnocontablesModel { Numint = 20, Compro = "REM", Nrocom = "00160000123", Fecha = hoy, Ctacte = 7, Forpag = 1 },
                new MovnocontablesModel { Numint = 21, Compro = "REM", Nrocom = "00160000100", Fecha = hoy.AddDays(-60), Ctacte = 7, Forpag = 1 },
                new MovnocontablesModel { Numint = 30, Compro = "OCC", Nrocom = "00010000005", Fecha = hoy.AddDays(-90), Ctacte = 7 });
            // Links remito 20 and the order to obra 3, which is how the group gets its obra.
            db.Movobras.AddRange(new MovobrasModel { Numint = 1, Nummov = 20, Numobr = 3 }, new MovobrasModel { Numint = 2, Nummov = 30, Numobr = 3 });
            db.Detmovnoconart.AddRange(
                new DetmovnoconartModel { Numint = 200, Numero = 20, Codart = "A1", Descri = "Piedra", Cantid = 4000, Ctrcom = 200 },
                new DetmovnoconartModel { Numint = 201, Numero = 21, Codart = "A1", Descri = "Piedra", Cantid = 3000, Ctrcom = 201 },
                new DetmovnoconartModel { Numint = 300, Numero = 30, Codart = "A1", Descri = "Piedra", Cantid = 10000, Ctrcom = 300 });
            // La FCP de 10000 aplicada a la orden de compra; el remito viejo ya se llevó 3000.
            db.Movcontables.Add(new MovcontablesModel { Asient = 50, Compro = "FCP", Nrocom = "00010000077", Fecha = hoy.AddDays(-80) });
            db.Detmovcontables.Add(new DetmovcontablesModel { Asient = 50, Reglon = 1, Codart = "A1", Cantid = 10000 });
            // The FCP line is tied to the order's detail 300 with Oricon 1 and to the old remito's
            // detail 201 with Oricon 0. That leaves 10000 - 3000 = 7000 before today's 4000.
            db.Detconxnoconxart.AddRange(new DetconxnoconxartModel { Asient = 50, Reglon = 1, Numint = 300, Oricon = 1 },
                new DetconxnoconxartModel { Asient = 50, Reglon = 1, Numint = 201, Oricon = 0 });
            // Columns the rows above leave empty get the empty value of their type (NOT NULL in the model).
            foreach (var p in db.ChangeTracker.Entries().SelectMany(e => e.Properties).Where(p => p.CurrentValue == null && !p.Metadata.IsNullable))
                p.CurrentValue = p.Metadata.ClrType == typeof(string) ? "" : Activator.CreateInstance(Nullable.GetUnderlyingType(p.Metadata.ClrType) ?? p.Metadata.ClrType);
            // Saved only after the fill-in loop, so required columns hold "" or their type's
            // default, such as 0 or false, rather than null.
            await db.SaveChangesAsync();
        }

        // A 14-day window keeps only remito 20; remito 21 (60 days old) and the order (90 days
        // old) fall outside it.
        var respuesta = await Servicio(fabrica).ConsultarAsync(new FacturacionQuincenaConsultaDTO { Desde = hoy.AddDays(-14), Hasta = hoy, CodOcc = "OCC" });

        var grupo = Assert.Single(respuesta.Grupos);
        Assert.Equal(("REM", "Cantera Norte", 7, 3), (grupo.Cantera, grupo.CanteraNombre, grupo.Cuenta, grupo.Obra));
        Assert.True(grupo.EsAcopio);
        Assert.Equal(4000m, grupo.Cantidad);
        Assert.Equal(7000m, grupo.SaldoAcopio);
        Assert.Equal("bloqueado", grupo.Estado);
    }

    [Fact]
    public async Task Un_periodo_con_desde_posterior_a_hasta_se_rechaza()
    {
        // The factory is null, so the date check must run before any database access.
        var respuesta = await Servicio(null!).ConsultarAsync(new FacturacionQuincenaConsultaDTO { Desde = DateTime.Today, Hasta = DateTime.Today.AddDays(-1) });

        Assert.False(respuesta.Success);
        Assert.Equal("La fecha desde no puede ser posterior a la fecha hasta.", respuesta.Error?.Detail);
    }
}
