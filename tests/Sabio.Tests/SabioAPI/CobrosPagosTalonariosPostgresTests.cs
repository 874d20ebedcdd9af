/*
 * Exercises cobros/pagos and voucher administration against a PostgreSQL database that the schema
 * tool builds fresh for each test, including its library. BaseAsync drops and recreates a database
 * under the given name, applies the schema plan, requires the library step to return nothing, and
 * runs the test's seed SQL. Each test uses its own database name, so the two don't share data. The
 * services read through a factory bound to that name, and the HTTP context carries alias "demo"
 * and user type 0. Configuration and event-log dependencies are doubles; the permission check
 * always answers true.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// En una base de PostgreSQL armada por la herramienta de esquema (con su biblioteca): los comprobantes pendientes
/// que aplica un recibo (vistas "Gralasien", "Prosalaes", conta.tr_comprobante_saldo ...), el alta de un talonario
/// con su generador GEN_TAL{n} y los autoasientos de una unidad.
/// </summary>
[Collection("Pools de Npgsql")]
public class CobrosPagosTalonariosPostgresTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// The order matters: schema first, then library, then the seed data, which may rely on what
    /// the first two create.
    /// </summary>
    private static async Task BaseAsync(string nombre, string datos)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre);
        await cn.OpenAsync();
        await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
        // Library setup must return an empty result; any returned item fails the test before data
        // is seeded.
        Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
        await new NpgsqlCommand(datos, cn).ExecuteNonQueryAsync();
    }

    private static Contexto Nuevo(string nombre) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + nombre)
        .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);

    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo(nombre);
    }

    /// <summary>
    /// This context carries no UserId claim, only alias and user type.
    /// </summary>
    private static HttpContextAccessor ConAlias() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("TipoUsuario", "0")], "test")) }
    };

    /// <summary>
    /// TienePermisoAsync always answers true, so permission checks never stop the admin calls.
    /// </summary>
    private static ComprobantesAdminService Admin(string nombre) => new(new Fabrica(nombre), ConAlias(),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) }),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), new PkSequenceService());

    [Fact]
    public async Task Los_pendientes_del_recibo_dan_cada_factura_con_lo_que_le_queda_despues_de_sus_aplicaciones()
    {
        const string nombre = "sabio_test_rest_cobrospagos";
        // Dos facturas (1210 y 605) de la cuenta 7 y un recibo que aplicó 800 a la primera y 200 a la segunda; una
        // tercera (300) que ningún recibo tocó y una cuarta (100) que otro recibo aplicó del todo.
        await BaseAsync(nombre, @"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('FAC', 'Factura', '+', 1, 1, 0, 0, 1, 0, 1, 0, 0, '+', 0), ('REC', 'Recibo', '-', 4, 1, 0, 0, 1, 0, 1, 0, 0, '+', 0);
            INSERT INTO monedas (numero, nombre) VALUES (1, 'Pesos');
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit, tasa) VALUES
                (1, 1, '2026-01-05', 'FAC', '0001-00000001', 7, 0, 1210, 1, 7, 1), (2, 1, '2026-01-06', 'FAC', '0001-00000002', 7, 0, 605, 1, 7, 1),
                (3, 1, '2026-01-10', 'REC', '0001-00000001', 7, 0, 1000, 1, 7, 1), (4, 1, '2026-01-07', 'FAC', '0001-00000003', 8, 0, 99, 1, 8, 1),
                (5, 1, '2026-01-08', 'FAC', '0001-00000004', 7, 0, 300, 1, 7, 1), (6, 1, '2026-01-09', 'FAC', '0001-00000005', 7, 0, 100, 1, 7, 1),
                (7, 1, '2026-01-11', 'REC', '0001-00000002', 7, 0, 100, 1, 7, 1);
            INSERT INTO cuentas (numint, tipo, regiva, vended, permiso) VALUES (7, 1, 1, 1, 0), (8, 1, 1, 1, 0);
            INSERT INTO detaplicaciones (origen, destin, monto) VALUES (3, 1, 800), (3, 2, 200), (7, 6, 100);");
        // The contable configuration stub returns a default ComprobanteConfigDTO; the last three
        // dependencies are null.
        var servicio = new CobrosPagosService(ConAlias(), new Fabrica(nombre),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["GetConfigComprobanteContableAsync"] = _ => Task.FromResult(new ComprobanteConfigDTO()) }),
            null!, null!, null!);

        // Asks for pendings of voucher code "rec" for account 7, with 0 as the third argument and
        // 1 March 2026 as the cut-off.
        var pendientes = await servicio.ObtenerComprobantesPendientesAsync("rec", 7, 0, new DateTime(2026, 3, 1));

        // Remaining balances: 1210 − 800 = 410 and 605 − 200 = 405, and 300 is untouched. Invoice
        // 6 (100 − 100 = 0) is absent, as is invoice 4, which belongs to account 8, and so are the
        // two receipts.
        Assert.Equal([(1, 1210m, 410m, "Pesos"), (2, 605m, 405m, "Pesos"), (5, 300m, 300m, "Pesos")], pendientes.Select(p => (p.Asient, p.Monto, p.Saldo, p.NomMon)));
    }

    [Fact]
    public async Task El_alta_de_un_talonario_crea_su_generador_y_los_autoasientos_sin_unidad_asignada_van_a_la_unidad_editada()
    {
        const string nombre = "sabio_test_rest_comprobantesadmin";
        await BaseAsync(nombre, @"SET session_replication_role = replica;
            INSERT INTO empresas (numero, nombre) VALUES (1, 'Empresa');
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('FAA', 'Factura A', '+', 1, 1, 2, 1, 1, 1, 1, 0, 1, '-', 1);
            INSERT INTO unidadnegocio (numero, nombre, empres, ctacos) VALUES (1, 'Principal', 1, '1301');
            INSERT INTO plancuentas (cuenta, descri, habili, moneda) VALUES ('1301', 'Deudores por ventas', 1, 1);
            INSERT INTO imputaciones (numero, nombre, esconta) VALUES (6, 'Deudores', 1);
            INSERT INTO centros_costo (numero, nombre, unineg, cuenta) VALUES (1, 'General', 1, 1);");
        var admin = Admin(nombre);

        // The talonario for FAA is given Numtal 41; the check below expects its generator GEN_TAL1
        // to stand at 41.
        var talonario = await admin.GrabarTalonarioAsync(new TalonarioSaveDTO { Compro = "FAA", Nombre = "Tal FAA", Boca = 1, Numtal = 41, Copias = 1, Estilo = 1 });
        // The line carries no unit of its own; the request's Unineg 1 is the unit being edited.
        var autoasientos = await admin.GrabarAutoasientosAsync(new AutoasientoSaveDTO
        {
            Compro = "FAA", Unineg = 1, Items = [new AutoasientoLineDTO { Codimp = 6, Tipo = "D", Cuenta = "1301", Cencos = 1, Debe = true }]
        });

        Assert.True(talonario.Success, talonario.Error?.Detail);
        Assert.True(autoasientos.Success, autoasientos.Error?.Detail);
        await using var db = Nuevo(nombre);
        // ActualAsync reads the generator's current value without advancing it.
        Assert.Equal(41, await new PkSequenceService().ActualAsync(db, "GEN_TAL1"));
        var linea = Assert.Single(await db.Autoasiento.Where(a => a.Compro == "FAA").ToListAsync());
        // The saved line takes unit 1 from the request and keeps account 1301.
        Assert.Equal((1, "1301"), ((int)linea.Unineg, linea.Cuenta));
    }
}
