/*
 * Seeds a PostgreSQL database once per class with one desk, two currencies, a closed turn 10 and
 * an open turn 11. Entries link to turns through ASIXCAJA, and CTACAJA marks which accounts are
 * cash for the desk. Servicio wires CajasService to that database with doubles that grant every
 * permission. The tests check the detail totals and the grid, and check that a mass collection,
 * reopening a desk and deleting a shared manual entry are refused without writing anything. The
 * last test adds rows and removes them in a finally block so the shared seed stays as the other
 * tests expect.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Cash desks on PostgreSQL: the turn grid and a turn's detail add up the cash of the desk's accounts
// per currency and the unapplied current-account balance of the turn's vouchers.
public class CajasTests : IClassFixture<CajasTests.Base>
{
    /// <summary>
    /// Dispose does nothing; the next run's constructor drops the database anyway.
    /// </summary>
    public sealed class Base : IDisposable
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_cajas";
        private static readonly string[] Tablas = { "MOVCAJAS", "ASIXCAJA", "ASIENTOS", "DETASIENTOS", "CTACAJA", "PLANCUENTAS", "MOVCONTABLES",
            "DETAPLICACIONES", "MOVCHEQUES3", "CHEQUES3", "MOVCHEQUESPRO", "CHEQUESPRO", "MOVCUPONES", "CUPONES", "CAJAS", "USUARIOS",
            "MONEDAS", "FORPAGOS", "VENDEDORES", "PAGOCTACTE", "ASIXCOBREC" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_cajas WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_cajas", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Usuarios.Add(new UsuariosModel { Numero = 7, Nombre = "CAJERO", Deposi = 1 });
            db.Cajas.Add(new CajasModel { Numero = 1, Nombre = "CENTRAL", Unineg = 1 });
            db.Monedas.Add(new MonedasModel { Numero = 1, Nombre = "Pesos" });
            db.Monedas.Add(new MonedasModel { Numero = 2, Nombre = "Dólares" });
            foreach (var (cuenta, nombre, moneda) in new[] { ("1101", "CAJA PESOS", (short)1), ("1102", "CAJA DOLARES", (short)2), ("1301", "DEUDORES", (short)1), ("4101", "VENTAS", (short)1) })
                db.Plancuentas.Add(new PlancuentasModel { Cuenta = cuenta, Descri = nombre, Moneda = moneda });
            // Only 1101 and 1102 are the desk's cash accounts. 1301 and 4101 are not, so their
            // movements are not counted as cash.
            db.Ctacaja.Add(new CtacajaModel { Caja = 1, Ctacaj = "1101" });
            db.Ctacaja.Add(new CtacajaModel { Caja = 1, Ctacaj = "1102" });
            // Turn 10 (closed): a cash sale of 100. Turn 11 (open): cash sale 500, 20 dollars, an expense of 50
            // and a sale of 300 on current account with 100 already applied.
            db.Movcajas.Add(new MovcajasModel { Nromov = 10, Nrocaj = 1, Usuari = 7, Fecape = DateTime.Today.AddDays(-1), Feccie = DateTime.Today.AddDays(-1), Arqueo = 0 });
            db.Movcajas.Add(new MovcajasModel { Nromov = 11, Nrocaj = 1, Usuari = 7, Fecape = DateTime.Today, Horape = new TimeSpan(8, 30, 0), Arqueo = 0 });
            // How the totals are built: turn 11 in pesos is 500 debit minus 50 credit on 1101,
            // which is 450. Dollars are 20 on 1102. The closed turn 10 adds 100 pesos, which is
            // the opening balance.
            Asiento(db, 1, 10, ("1101", "D", 100m), ("4101", "H", 100m));
            Asiento(db, 2, 11, ("1101", "D", 500m), ("4101", "H", 500m));
            Asiento(db, 3, 11, ("1102", "D", 20m), ("4101", "H", 20m));
            Asiento(db, 4, 11, ("4101", "D", 50m), ("1101", "H", 50m));
            // The 300 sale is debited to 1301, not to a cash account, so it adds nothing to cash.
            Asiento(db, 5, 11, ("1301", "D", 300m), ("4101", "H", 300m));
            // Entries 2 and 5 are linked to vouchers with different Forpag values.
            db.Movcontables.Add(new MovcontablesModel { Asient = 2, Fecha = DateTime.Today, Compro = "FAC", Nrocom = "1", Forpag = 1, Total = 500m, Moneda = 1 });
            db.Movcontables.Add(new MovcontablesModel { Asient = 5, Fecha = DateTime.Today, Compro = "FAC", Nrocom = "2", Forpag = 2, Total = 300m, Moneda = 1 });
            // Origen 9 has no seeded entry. The test expects this 100 to reduce entry 5's 300 to
            // 200 still unapplied.
            db.Detaplicaciones.Add(new DetaplicacionesModel { Origen = 9, Destin = 5, Monto = 100m });
            db.SaveChanges();
        }

        /// <summary>
        /// Adds an entry, links it to the given turn, and numbers its rows 1, 2 and so on in the
        /// order they are given, all with cost centre 1. The callers pass matching D and H amounts.
        /// </summary>
        private static void Asiento(Contexto db, int numero, int turno, params (string cuenta, string tipo, decimal monto)[] renglones)
        {
            db.Asientos.Add(new AsientosModel { Numero = numero, Asinum = numero, Fecha = DateTime.Today, Concep = $"ASIENTO {numero}", Tipo = 1, Respon = 7, Presup = false });
            db.Asixcaja.Add(new AsixcajaModel { Asient = numero, Nromov = turno });
            short r = 0;
            foreach (var (cuenta, tipo, monto) in renglones)
                db.Detasientos.Add(new DetasientosModel { Numero = numero, Reglon = ++r, Cuenta = cuenta, Tipo = tipo, Monto = monto, Cencos = 1 });
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

        public void Dispose() { }
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// permisoCaja lets a test replace TienePermisoCajaAsync. The function receives the call's
    /// arguments and returns the task the double hands back.
    /// </summary>
    private static CajasService Servicio(Func<object?[]?, object?>? permisoCaja = null) => new(
        new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", "7") }, "test")) }
        },
        new Fabrica(),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(true),
            ["TienePermisoCajaAsync"] = permisoCaja ?? (_ => Task.FromResult(true)),
            ["TienePermisoAsync"] = _ => Task.FromResult(true),
            ["GetPermisosUsuarioAsync"] = _ => Task.FromResult(new Dictionary<string, bool>()),
        }),
        ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
        ContabilidadAsientosTests.Doble<IReportesSistemaService>.Con(new()),
        new CacheService(new MemoryCache(new MemoryCacheOptions())),
        ContabilidadAsientosTests.Doble<ICobrosPagosService>.Con(new()),
        ContabilidadAsientosTests.Doble<IReportesConDbContextService>.Con(new()),
        ContabilidadAsientosTests.Doble<IArchivoTemporalService>.Con(new()));

    [Fact]
    public async Task Detalle_del_turno_suma_el_efectivo_por_moneda_y_el_saldo_en_cuenta_corriente()
    {
        // CalcularSaldosIniciales also asks for the opening balance that is asserted below.
        var r = await Servicio().ConsultarDetalleAsync(new CajasDetalleFiltrosDTO { NroTurno = 11, CalcularSaldosIniciales = true });

        Assert.True(r.Success, r.Error?.Detail);
        // Four rows, one for each of entries 2 to 5 of turn 11.
        Assert.Equal(4, r.Filas.Count);
        Assert.Equal(450m, r.Totales.Mone1);
        Assert.Equal(20m, r.Totales.Mone2);
        // The current-account balance is 300 - 100 = 200.
        Assert.Equal(200m, r.Totales.CtaCte);
        // The opening balance is the cash of the desk's earlier turns not yet counted.
        Assert.Equal(100m, r.SaldosIniciales.Mone1);
        Assert.Equal("Pesos", r.NombreMoneda1);
    }

    [Fact]
    public async Task La_grilla_lista_solo_los_turnos_abiertos_y_blanquea_la_moneda_2_pedida()
    {
        // SinMone2 = 1 blanks the currency-2 column, even though turn 11 moved 20 dollars.
        var r = await Servicio().ConsultarAsync(new CajasTurnoFiltrosDTO { Caja = 1, SinMone2 = 1 });

        Assert.True(r.Success, r.Error?.Detail);
        var fila = Assert.Single(r.Filas);
        // Turn 10 has Feccie set, so only the open turn 11 is listed.
        Assert.Equal(11, fila.NroMov);
        Assert.Equal("CAJERO", fila.NomUsu);
        Assert.Equal(450m, fila.Mone1);
        Assert.Equal(0m, fila.Mone2);
        // The expected 650 equals the 450 in pesos plus the 200 still unapplied on current
        // account.
        Assert.Equal(650m, fila.TotVen);
    }

    [Fact]
    public async Task El_cobro_masivo_no_graba_si_los_medios_no_balancean_con_las_facturas()
    {
        // Entry 5 totals 300, but the means of payment add up to only 250, so the operation must
        // not balance.
        var r = await Servicio().CobrarMasivoAsync(new CajasCobrarMasivoRequestDTO
        {
            Asientos = { 5 },
            Filtros = new CajasFiltrosDTO { Turno = 11, Caja = 1, Presup = 1 },
            Operacion = new CajasOperacionDTO { Total = 300m, CuentaContable = "1301", Renglones = { new CajasTraspasoLineaDTO { TipCon = 1, Cuenta = "1101", Monto = 250m } } },
        });

        Assert.False(r.Success);
        Assert.Equal("Los medios de cobro no balancean con las facturas seleccionadas.", r.Error!.Detail);
        using var db = Base.Nuevo();
        // There are still the five seeded entries, so nothing was written.
        Assert.Equal(5, await db.Asientos.CountAsync());
    }

    [Fact]
    public async Task No_abre_una_caja_que_ya_tiene_un_turno_abierto()
    {
        // Turn 11 of desk 1 has no Feccie, so opening desk 1 again is refused.
        var r = await Servicio().AbrirTurnoAsync(new CajasAbrirRequestDTO { NroCaja = 1 });

        Assert.False(r.Success);
        Assert.Contains("sin cerrar", r.Error!.Detail);
    }

    [Fact]
    public async Task No_borra_un_asiento_manual_que_tambien_es_de_un_turno_de_otra_caja_sin_permiso()
    {
        // Manual entry 90 belongs to turn 10 of desk 1 and to turn 20 of desk 2; the user may only use desk 1.
        using (var db = Base.Nuevo())
        {
            db.Movcajas.Add(new MovcajasModel { Nromov = 20, Nrocaj = 2, Usuari = 7, Fecape = DateTime.Today.AddDays(-1), Feccie = DateTime.Today.AddDays(-1), Arqueo = 0 });
            db.Asientos.Add(new AsientosModel { Numero = 90, Asinum = 90, Fecha = DateTime.Today, Concep = "AJUSTE", Tipo = 2, Respon = 7, Presup = false });
            // Links entry 90 to turn 10 of desk 1 and to turn 20 of desk 2.
            db.Asixcaja.AddRange(new AsixcajaModel { Asient = 90, Nromov = 10 }, new AsixcajaModel { Asient = 90, Nromov = 20 });
            db.SaveChanges();
        }
        try
        {
            // The permission double returns true only when the call's second argument, cast to
            // short, equals 1.
            var r = await Servicio(a => Task.FromResult((short)a![1]! == 1))
                .EliminarMovimientoAsync(new CajasEliminarMovimientoRequestDTO { Asiento = 90, NroTurno = 10 });

            Assert.False(r.Success);
            using var db = Base.Nuevo();
            // Entry 90 still exists after the refused deletion.
            Assert.True(await db.Asientos.AnyAsync(a => a.Numero == 90));
        }
        finally
        {
            // Removes the links first, then entry 90, then turn 20. Other tests in the class count
            // five entries and one open turn, so these rows must be gone even when an assertion
            // fails.
            using var db = Base.Nuevo();
            await db.Asixcaja.Where(a => a.Asient == 90).ExecuteDeleteAsync();
            await db.Asientos.Where(a => a.Numero == 90).ExecuteDeleteAsync();
            await db.Movcajas.Where(m => m.Nromov == 20).ExecuteDeleteAsync();
        }
    }
}
