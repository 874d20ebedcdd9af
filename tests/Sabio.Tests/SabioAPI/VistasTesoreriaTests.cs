/*
 * Builds a fresh PostgreSQL database for each test, brings it up to the coded schema, applies the
 * view library, seeds rows with raw SQL and checks what the account, treasury, accounting and tax
 * services read back through those views. BaseConVistasAsync drops and recreates the named
 * database, plans and applies the schema changes, requires the library step to report nothing, and
 * returns a context built by Nuevo. Services that take an ISabioDbContextFactory get Fabrica,
 * which opens new contexts on the same database, so the seeding context and the service's context
 * use separate connections. Each test uses its own database name, so no test sees another's rows.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Las vistas de cuenta corriente, tesorería, contabilidad e impuestos de la biblioteca (recursos
/// migracion-postgres/) sobre una base de PostgreSQL armada por la herramienta de esquema, leídas por los
/// servicios que las piden.
/// </summary>
[Collection("Pools de Npgsql")]
public class VistasTesoreriaTests
{
    /// <summary>
    /// Every helper appends its own Database= part to this server string.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    private static async Task<Contexto> BaseConVistasAsync(string nombre)
    {
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // WITH (FORCE) ends any sessions still open on the old database, so connections left
            // over from a previous run don't block the drop. The name goes into the SQL text as it
            // stands, so it has to be a plain identifier like the sabio_test_* names used here.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // Building from template0 with UTF8 and the C collation gives every run the same empty
            // database with byte-order string sorting, whatever the server's defaults are.
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            // PlanAsync compares the live database with EsquemaPostgres.Armar() and returns the
            // changes. They are applied before the library step because the views are built on
            // those tables.
            var cambios = await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default);
            await PuestaAlDiaPostgres.AplicarAsync(cn, cambios, default);
            // AplicarBibliotecaAsync returns a collection that must be empty. Any entry stops the
            // test here, before any seeding.
            Assert.Empty(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default));
        }
        return Nuevo(nombre);
    }

    /// <summary>
    /// The seeding context and every context Fabrica hands out get SabioModelCustomizer in place of
    /// the default IModelCustomizer, so both sides read through the same model.
    /// </summary>
    private static Contexto Nuevo(string nombre) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + nombre)
        .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);

    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored, so every service call lands on the database named at construction.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Nuevo(nombre);
    }

    /// <summary>
    /// The identity carries only an Alias claim of demo and no authentication type, so it counts as
    /// not authenticated.
    /// </summary>
    private static HttpContextAccessor ConAlias() =>
        new() { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } };

    // Dos facturas (1210 y 605) y un recibo de 800 aplicado a la primera, en la cuenta 7.
    private const string DosFacturasYUnRecibo = @"SET session_replication_role = replica;
        INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
            VALUES ('FAC', 'Factura', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0), ('REC', 'Recibo', '-', 4, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0);
        INSERT INTO cuentas (numint, tipo, nombre, regiva, vended, permiso) VALUES (7, 1, 'Cliente Siete', 1, 0, 0);
        INSERT INTO asientos (numero, asidep, fecha, concep) VALUES (1, 1, '2026-01-05', 'Venta'), (2, 1, '2026-01-06', 'Venta'), (3, 1, '2026-01-10', 'Cobranza');
        INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, moneda, numtit, fecven) VALUES
            (1, 0, '2026-01-05', 'FAC', '0001-00000001', 7, 0, 1210, 1, 0, '2026-01-20'), (2, 0, '2026-01-06', 'FAC', '0001-00000002', 7, 0, 605, 1, 0, NULL),
            (3, 0, '2026-01-10', 'REC', '0001-00000001', 7, 0, 800, 1, 0, NULL);
        INSERT INTO detaplicaciones (origen, destin, monto) VALUES (3, 1, 800);";

    [Fact]
    public async Task La_cuenta_corriente_da_las_facturas_y_el_recibo_con_el_saldo_y_lo_pendiente_de_cada_una()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v26a_ctacte");
        // The seed starts with SET session_replication_role = replica, which turns off triggers,
        // foreign key checks included, for that session. That lets rows go in without every row
        // they refer to.
        db.Database.ExecuteSqlRaw(DosFacturasYUnRecibo);

        // The last movement's Saldo must be the running balance after all three rows: 1210 + 605 −
        // 800 = 1015.
        var movs = await new CuentasCorrientesService(null!).ObtenerMovimientosAsync(db, new FiltroCtaCtesModel(), 7);
        // The 800 receipt is applied only to invoice 1. So 1210 − 800 = 410 stays open on asiento
        // 1, all 605 stays open on asiento 2, and the receipt has nothing pending.
        var pendientes = await SaldosCtaCte.Pendientes(db).OrderBy(p => p.Asient).ToListAsync();
        // Exactly one Subtot row may exist for tercero 7, and its Total must equal the same 1015.
        var saldoCuenta = await db.Ctacte.Where(c => c.Subtot && c.Tercero == 7).Select(c => c.Total).SingleAsync();
        // The sum reaches 1015 only if all three movements count as due before February 1,
        // including the two seeded with a NULL fecven.
        var vencido = await db.Movctas.Where(m => m.Contrac == 7 && m.Vencto < new DateTime(2026, 2, 1)).SumAsync(m => m.Debe - m.Haber);

        Assert.Equal([(1, 1210m, 0m), (2, 605m, 0m), (3, 0m, 800m)], movs.Select(m => (m.Asiento, m.Debe, m.Haber)));
        Assert.Equal(1015m, movs[^1].Saldo);
        Assert.Equal([(1, 410m), (2, 605m)], pendientes.Select(p => (p.Asient, p.Saldo)));
        Assert.Equal(1015m, saldoCuenta);
        Assert.Equal(1015m, vencido);
    }

    [Fact]
    public async Task Los_cheques_se_listan_por_su_ultimo_estado_con_banco_caja_y_cuenta()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v26a_cheques");
        // El cheque 1 entró en cartera (asiento 10) y se depositó (asiento 11); el 2 sigue en cartera.
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO bancos (numero, nombre, cuenta) VALUES (11, 'Banco Once', 0);
            INSERT INTO cajas (numero, nombre, unineg) VALUES (1, 'Caja Uno', 1);
            INSERT INTO movcajas (nromov, nrocaj) VALUES (5, 1);
            INSERT INTO estadoscheques (numero, nombre) VALUES (1, 'En cartera'), (2, 'Depositado');
            INSERT INTO asientos (numero, asidep, fecha) VALUES (10, 1, '2026-01-05'), (11, 1, '2026-01-08');
            INSERT INTO detasientos (numero, reglon, cuenta, tipo, monto, cencos, acuenta) VALUES (10, 1, '1101', 'D', 3500, 1, 0), (11, 2, '1101', 'H', 1500, 1, 0);
            INSERT INTO cheques3 (numint, banco, numero, fecha, fecven, monto, moneda, tasa, titula) VALUES
                (1, 11, 100001, '2026-01-05', '2026-02-05', 1500, 1, 1, 'Uno'), (2, 11, 100002, '2026-01-05', '2026-02-10', 2000, 1, 1, 'Dos');
            INSERT INTO movcheques3 (numint, asient, reglon, fecha, caja, estado) VALUES
                (1, 10, 1, '2026-01-05', 5, 1), (2, 10, 1, '2026-01-05', 5, 1), (1, 11, 2, '2026-01-08', 5, 2);
            INSERT INTO tipochequeras (numero, nombre) VALUES (1, 'Común');
            INSERT INTO chequeras (numero, cuenta, desde, hasta, tipo, banco, codbco, codcta) VALUES (3, 1, 1, 100, 1, 11, 0, 0);
            INSERT INTO chequespro (numero, cheque, fecha, fecven, monto, titula, conser, estado) VALUES (50, 3, '2026-01-07', '2026-01-30', 700, 'Proveedor', 0, 1);
            INSERT INTO movchequespro (numero, cheque, asient, reglon, fecha, caja, estado) VALUES (50, 3, 11, 1, '2026-01-07', 5, 1);");
        // The service gets a fresh in-memory cache, so no list cached by another test can answer
        // these queries.
        var tesoreria = new TesoreriaService(new CacheService(new MemoryCache(new MemoryCacheOptions())));

        // Only cheque 2 still has estado 1 as its latest movement. Cheque 1's later row on asiento
        // 11 moved it to estado 2, so its earlier estado 1 row must not bring it back into the
        // list.
        var enCartera = await tesoreria.ConsultarChequesTercerosAsync(db, new ChequesTercerosFiltrosDTO { Estado = 1 }, false);
        var depositado = await tesoreria.ObtenerChequeTerceroAsync(db, 1);
        // Own cheque 50 gets its bank and type only through chequera 3, which holds banco 11 and
        // tipo 1.
        var propios = await tesoreria.ConsultarChequesPropiosAsync(db, new ChequesPropiosFiltrosDTO(), true);

        var cheque = Assert.Single(enCartera.Items);
        // Cuenta 1101 comes from renglón 1 of asiento 10, the renglón cheque 2's movement points
        // to. Caja 5 resolves through movcajas to Caja Uno, numero 1.
        Assert.Equal((2, "Banco Once", "1101", (short)1, "Caja Uno", 5), (cheque.Numint, cheque.Nomban, cheque.Cuenta, cheque.Numcaj, cheque.Nomcaj, cheque.Nromov));
        Assert.Equal(((short)2, "Depositado"), (depositado!.Numest, depositado.Estado));
        var propio = Assert.Single(propios.Items);
        Assert.Equal((50, "Banco Once", "Común", (decimal?)700m), (propio.Numero, propio.Nomban, propio.Nomtip, propio.Monto));
    }

    [Fact]
    public async Task Los_cupones_pendientes_son_los_del_turno_y_los_liquidados_los_del_asiento()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v26a_cupones");
        db.Database.ExecuteSqlRaw(@"SET session_replication_role = replica;
            INSERT INTO tarjetas (numero, descri, tipo, cuenta, descue) VALUES (1, 'Visa', 1, 0, 0);
            INSERT INTO asientos (numero, asidep, fecha) VALUES (20, 1, '2026-01-05'), (21, 1, '2026-01-09');
            INSERT INTO cupones (numint, tarjet, numtar, titula, monto) VALUES (1, 1, '4509', 'Uno', 450), (2, 1, '4510', 'Dos', 150), (3, 1, '4511', 'Tres', 90);
            INSERT INTO movcupones (numint, asient, reglon, estado, fecha, caja) VALUES
                (1, 20, 1, 1, '2026-01-05', 5), (2, 20, 2, 1, '2026-01-05', 6), (3, 21, 1, 3, '2026-01-09', 5);");
        var servicio = new TarjetasLiquidacionService();

        // Turno 5 keeps coupon 1. Coupon 2 belongs to turno 6, and coupon 3 is in turno 5 but in
        // estado 3. TipoTar 0 still lets the Visa coupon, which is tipo 1, through.
        var pendientes = await servicio.ObtenerCuponesPendientesAsync(db, new CuponesLiquidacionFiltrosDTO { TurnoCaja = 5, TipoTar = 0 });
        // Asiento 21 holds only coupon 3, the coupon in estado 3.
        var liquidados = await servicio.ObtenerCuponesLiquidadosAsync(db, 21);

        Assert.Equal([(1, "Visa", 450m)], pendientes.Select(p => (p.Numint, p.Destar, p.Monto)));
        Assert.Equal([(3, "Visa")], liquidados.Select(l => (l.Numint, l.Destar)));
    }

    [Fact]
    public async Task El_mayor_trae_los_asientos_de_comprobantes_y_los_manuales_pero_no_los_de_comprobantes_anulados()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v26a_asientos");
        // El asiento 4 es manual (sin comprobante); el comprobante del asiento 2 está anulado.
        db.Database.ExecuteSqlRaw(DosFacturasYUnRecibo + @"
            INSERT INTO plancuentas (cuenta, descri) VALUES ('1101', 'Caja'), ('4101', 'Ventas');
            INSERT INTO sucursales (numero, nombre) VALUES (2, 'Norte');
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 2, 1);
            INSERT INTO asientos (numero, asidep, fecha, concep) VALUES (4, 1, '2026-01-12', 'Pago de flete');
            UPDATE asientos SET deposi = 1;
            UPDATE movcontables SET fecanu = '2026-01-07' WHERE asient = 2;
            INSERT INTO detasientos (numero, reglon, cuenta, tipo, monto, cencos, acuenta) VALUES
                (1, 1, '1101', 'D', 1210, 1, 0), (1, 2, '4101', 'H', 1210, 1, 0), (2, 1, '1101', 'D', 605, 1, 0), (4, 1, '1101', 'H', 200, 1, 0);");
        // The service opens its own context through Fabrica on the same database. The
        // configuration double answers GetComprobantesAsync with an empty dictionary, and the
        // other doubles are given no entries.
        var servicio = new ContabilidadConsultasService(new Fabrica("sabio_test_v26a_asientos"), ConAlias(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
            {
                ["GetComprobantesAsync"] = _ => Task.FromResult(new Dictionary<string, global::SabioDbContext.ComprobantesModel>())
            }),
            ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

        // For account 1101 in January, asiento 1 (debit 1210) and manual asiento 4 (credit 200)
        // are expected. Asiento 2's 605 debit drops out because its movcontables row has a fecanu,
        // and asiento 3 has no renglón in 1101.
        var mayor = await servicio.ConsultarMayorAsync(new MayorFiltrosDTO
        {
            Cuenta = "1101", FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 1, 31), Reales = true
        });
        // Renglón 2 of asiento 1 is the 4101 credit. The view has to join in the account name, the
        // voucher code, the holder from cuenta 7, and the sucursal reached through depósito 1.
        var renglon = await db.V_Asientos.AsNoTracking().SingleAsync(v => v.Numero == 1 && v.Reglon == 2);

        Assert.Equal([(1, 1210m, 0m), (4, 0m, 200m)], mayor.Movimientos.Select(m => (m.Asiento, m.Debe, m.Haber)));
        Assert.Equal(("Ventas", "FAC", "Cliente Siete", (short)2, "Norte"), (renglon.Descri, renglon.Compro, renglon.Nombre, renglon.Numsuc, renglon.Sucursal));
    }

    [Fact]
    public async Task La_consulta_de_retenciones_da_la_retencion_del_pago_con_la_base_de_sus_pasos()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v26a_retenciones");
        // The RGA retention of 24 hangs off asiento 3, the 800 receipt. It has one step, ALICUOTA,
        // whose value '2' is stored as text.
        db.Database.ExecuteSqlRaw(DosFacturasYUnRecibo + @"
            INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
                VALUES ('RGA', 'Retención Ganancias', '+', 7, 0, 0, 0, 0, 0, 0, 0, 0, '+', 0);
            INSERT INTO detretenciones (numint, asient, reglon, compro, total, numero, fecha) VALUES (4, 3, 1, 'RGA', 24, '0001-00000007', '2026-01-10');
            INSERT INTO detretmov (numint, numret, codigo, orden, valor) VALUES (1, 4, 'ALICUOTA', 1, '2');");

        // The query reads through its own Fabrica context over January, which includes the
        // retention dated January 10.
        var r = await new RetencionesConsultaService(new Fabrica("sabio_test_v26a_retenciones"), ConAlias())
            .ConsultarAsync(new RetencionesFiltrosDTO { FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 1, 31) });

        var fila = Assert.Single(r.Filas);
        // Base 1200 is not the receipt's 800, and it agrees with the step: 1200 × 2 / 100 = 24,
        // the retained total.
        Assert.Equal(("REC", "RGA", "Cliente Siete", 24m, 800m, 1200m), (fila.Compro, fila.ComproRetencion, fila.Titular, fila.Total, fila.Monto, fila.Base));
    }

    [Fact]
    public async Task Los_talonarios_traen_el_cae_de_su_punto_de_venta_sin_contar_los_anulados()
    {
        await using var db = await BaseConVistasAsync("sabio_test_v26a_afipcae");
        // CAE expiry dates are set relative to CURRENT_DATE, so asiento 1's expires in 5 days and
        // asiento 2's in 9 whatever day the test runs. Asiento 2 is also annulled today.
        db.Database.ExecuteSqlRaw(DosFacturasYUnRecibo + @"
            INSERT INTO talonarios (numero, nombre, compro, boca, unineg, estilo, tipimp) VALUES (1, 'Punto 0001', 'FAC', 1, 1, 1, 0);
            UPDATE movcontables SET nrocae = '7412', feccae = CURRENT_DATE + 5 WHERE asient = 1;
            UPDATE movcontables SET nrocae = '7413', feccae = CURRENT_DATE + 9, fecanu = CURRENT_DATE WHERE asient = 2;");
        var servicio = new ComprobantesAdminService(new Fabrica("sabio_test_v26a_afipcae"), ConAlias(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
            ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()));

        // Listing FAC talonarios must yield exactly one, the boca 1 talonario seeded above.
        var talonario = Assert.Single(await servicio.ListarTalonariosAsync("FAC", true));

        // Both counts are 1: once the annulled asiento 2 is left out, only asiento 1's CAE counts,
        // and its 5-day expiry also puts it among those por vencer.
        Assert.Equal(("7413", 1, 1), (talonario.Nrocae, talonario.CaesTotal, talonario.CaesPorVencer));
    }
}
