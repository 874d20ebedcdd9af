using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Pending lines by rule (ReglasArticulosQuery.ConsultarAsync): the origin vouchers of the rule that
// ends in the voucher being loaded give their lines, each with its balance: its quantity less what
// later non-accounting lines (CTRCOM) and accounting lines (DETCONXNOCONXART, ORICON 1) took from it;
// lines with nothing left and vouchers outside the day window are left out.
public class ReglasArticulosTests
{
    [Fact]
    public async Task Renglones_pendientes_traen_su_saldo_y_omiten_lo_aplicado()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using var db = new global::SabioDbContext.SabioDbContext(
            new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
        db.Database.EnsureCreated();
        var hoy = DateTime.Today;
        db.Comprobantes.AddRange(new ComprobantesModel { Codigo = "PED", Descri = "Pedido", Tabla = "MOVNOCONTABLES" },
            new ComprobantesModel { Codigo = "REM", Descri = "Remito", Tabla = "MOVNOCONTABLES" });
        db.Movnocontables.AddRange(new MovnocontablesModel { Numint = 10, Compro = "PED", Fecha = hoy.AddDays(-5), Ctacte = 7, Nrocom = "000100000012X" },
            new MovnocontablesModel { Numint = 11, Compro = "PED", Fecha = hoy.AddDays(-200), Ctacte = 7, Nrocom = "000100000001X" },
            new MovnocontablesModel { Numint = 20, Compro = "REM", Fecha = hoy, Ctacte = 7, Nrocom = "000100000003X" });
        db.Detmovnoconart.AddRange(
            new DetmovnoconartModel { Numint = 100, Numero = 10, Codart = "A1", Descri = "Uno", Cantid = 10, Ctrcom = 100 },
            new DetmovnoconartModel { Numint = 101, Numero = 10, Codart = "A2", Descri = "Dos", Cantid = 5, Ctrcom = 101 },
            new DetmovnoconartModel { Numint = 110, Numero = 11, Codart = "A1", Descri = "Uno", Cantid = 3, Ctrcom = 110 },
            new DetmovnoconartModel { Numint = 200, Numero = 20, Codart = "A1", Descri = "Uno", Cantid = 4, Ctrcom = 100 });
        db.Detmovcontables.Add(new DetmovcontablesModel { Asient = 50, Reglon = 1, Codart = "A2", Cantid = 5 });
        db.Detconxnoconxart.Add(new DetconxnoconxartModel { Asient = 50, Reglon = 1, Numint = 101, Oricon = 1 });
        // Columns the rows above leave empty get the empty value of their type (NOT NULL in the model).
        foreach (var p in db.ChangeTracker.Entries().SelectMany(e => e.Properties).Where(p => p.CurrentValue == null && !p.Metadata.IsNullable))
            p.CurrentValue = p.Metadata.ClrType == typeof(string) ? "" : Activator.CreateInstance(Nullable.GetUnderlyingType(p.Metadata.ClrType) ?? p.Metadata.ClrType);
        await db.SaveChangesAsync();

        var lineas = await ReglasArticulosQuery.ConsultarAsync(db,
            new ComprobanteNoContableConfigDTO { ReglasComprobantes = "PED->REM" },
            new ObtenerReglasRequest { CodigoComprobante = "REM", NroCuenta = 7 }, null!);

        var linea = Assert.Single(lineas);
        Assert.Equal(("A1", 10m, 6m, "X-0001-00000012"), (linea.Codart, linea.Cantid, linea.Saldo, linea.Nrocom));
    }
}
