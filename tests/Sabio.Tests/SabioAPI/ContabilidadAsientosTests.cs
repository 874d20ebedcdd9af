/*
 * Sets up a PostgreSQL accounting database once per class and checks the year-end closing and the
 * journal against it, using totals that can be followed by hand. The Base fixture creates only the
 * tables these services read, relaxes non-key NOT NULL columns and posts four entries through
 * Asiento. Three of them fall in the closed year and are posted by a plain user; one falls after
 * it and is posted by a root user. Fabrica, Usuario and Config give each service its database,
 * caller and parameters, and Doble, which the other test classes reuse, builds interface proxies
 * that answer only the methods mapped to them. The closing test adds a result entry and removes it
 * in finally, so the shared data stays as the journal test expects it.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Accounting entries on PostgreSQL (pg_ctlcluster 15 main start): the year-end closing
// (CierreEjercicioService) balances its entries, and the journal (LibroDiarioService) adds up what was posted.
public class ContabilidadAsientosTests : IClassFixture<ContabilidadAsientosTests.Base>
{
    public sealed class Base : IDisposable
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_asientos";
        /// <summary>
        /// Matched case-insensitively against the quoted table names of the generated script.
        /// </summary>
        private static readonly string[] Tablas = { "ASIENTOS", "DETASIENTOS", "PLANCUENTAS", "USUARIOS", "UNIDADNEGOCIO", "CENTROS_COSTO", "CUENTAS" };

        public Base()
        {
            // As Program.cs sets it: dates are written as timestamps without time zone.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_asientos WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_asientos", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // Only the tables these services read, from the model's own DDL.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The quote and trailing space in the pattern keep a longer name that starts with
                // a listed one from matching.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Columns the rows below leave empty may be null here; the keys stay required.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // User 7 is the plain user and 9 is the root user; Usuario(n) puts the same number in
            // the UserId claim.
            db.Usuarios.Add(new UsuariosModel { Numero = 7, Nombre = "CONTADOR", Esroot = false, Deposi = 1 });
            db.Usuarios.Add(new UsuariosModel { Numero = 9, Nombre = "ROOT", Esroot = true, Deposi = 1 });
            // Code and name pairs; the accounts starting with 4 are the ones the closing test
            // expects to be closed into 3105.
            foreach (var (cuenta, nombre) in new[] { ("1101", "CAJA"), ("2101", "PROVEEDORES"), ("3101", "CAPITAL"), ("3105", "RESULTADO DEL EJERCICIO"), ("4101", "VENTAS"), ("4501", "GASTOS") })
                db.Plancuentas.Add(new PlancuentasModel { Cuenta = cuenta, Descri = nombre });
            // 2025: sale 1000 cash, expense 300 cash, capital 500, supplier 200.
            Asiento(db, 1, new DateTime(2025, 3, 1), 7, ("1101", "D", 1000m), ("4101", "H", 1000m));
            Asiento(db, 2, new DateTime(2025, 4, 1), 7, ("4501", "D", 300m), ("1101", "H", 300m));
            // Entry 3 is dated earliest, which is why the journal numbers it first; its 700 cash
            // debit is matched by 500 capital and 200 supplier.
            Asiento(db, 3, new DateTime(2025, 1, 2), 7, ("1101", "D", 700m), ("3101", "H", 500m), ("2101", "H", 200m));
            // An entry loaded by a root user: only a root user sees it in the journal.
            Asiento(db, 4, new DateTime(2026, 2, 1), 9, ("1101", "D", 50m), ("4101", "H", 50m));
            // A single SaveChanges writes the users, accounts and all entries together.
            db.SaveChanges();
        }

        /// <summary>
        /// Each header gets Asinum equal to its number and an empty Compro, and its lines are
        /// numbered 1, 2, 3 in the order given, all with cost centre 1; the helper does not check
        /// that debits equal credits, so callers keep them balanced.
        /// </summary>
        private static void Asiento(Contexto db, int numero, DateTime fecha, short respon, params (string cuenta, string tipo, decimal monto)[] renglones)
        {
            db.Asientos.Add(new AsientosModel { Numero = numero, Asinum = numero, Fecha = fecha, Concep = $"ASIENTO {numero}", Compro = "", Tipo = 1, Respon = respon, Presup = false, Oculta = false });
            // Starts at 0 so that ++r gives 1 for the first line.
            short r = 0;
            foreach (var (cuenta, tipo, monto) in renglones)
                db.Detasientos.Add(new DetasientosModel { Numero = numero, Reglon = ++r, Cuenta = cuenta, Tipo = tipo, Monto = monto, Cencos = 1 });
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

        /// <summary>
        /// Nothing to release; the next run's constructor drops the database.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Ignores the alias and opens a new context on the fixture's database.
    /// </summary>
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    // A stand-in for an interface: the methods named in the map answer, any other gives its type's default.
    public class Doble<T> : DispatchProxy
    {
        /// <summary>
        /// Keyed by method name only, so overloads with one name share an answer; each function
        /// receives the call's raw argument array.
        /// </summary>
        public Dictionary<string, Func<object?[]?, object?>> Respuestas = new();
        /// <summary>
        /// Create returns an object that is both T and Doble&lt;T&gt;; the cast through object
        /// reaches the map so it can be set before the proxy is returned.
        /// </summary>
        public static T Con(Dictionary<string, Func<object?[]?, object?>> respuestas)
        {
            var proxy = Create<T, Doble<T>>();
            ((Doble<T>)(object)proxy!).Respuestas = respuestas;
            return proxy;
        }
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            // A mapped name always wins, whatever the return type, so the function must return a
            // value of the method's declared type.
            if (Respuestas.TryGetValue(m!.Name, out var f)) return f(args);
            var t = m.ReturnType;
            // A plain Task completes at once.
            if (t == typeof(Task)) return Task.CompletedTask;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>))
            {
                // R is known only at run time, so Task.FromResult<R> is built by reflection: a
                // value type gives its default, so Task<bool> yields false, and a reference type
                // yields a task of null.
                var r = t.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(r).Invoke(null, new[] { r.IsValueType ? Activator.CreateInstance(r) : null });
            }
            // Other value-type results get their default; void and reference types get null.
            return t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
        }
    }

    /// <summary>
    /// Carries Alias and UserId claims, with an authentication type so the identity counts as
    /// authenticated.
    /// </summary>
    private static IHttpContextAccessor Usuario(int numero) => new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", numero.ToString()) }, "test")) }
    };

    /// <summary>
    /// CTARESEJER points at 3105, where the tests expect the result to land, and CTASRESULT holds
    /// "4", the first digit of the accounts they expect to be closed; supervisor drives only
    /// EsUsuarioSupervisorAsync.
    /// </summary>
    private static ISistemaConfigService Config(bool supervisor = false) => Doble<ISistemaConfigService>.Con(new()
    {
        ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>
        {
            ["CTASACTIVO"] = new() { Codigo = "CTASACTIVO", Numer1 = 1 },
            ["CTASPASIVO"] = new() { Codigo = "CTASPASIVO", Numer1 = 2 },
            ["CTASPATNET"] = new() { Codigo = "CTASPATNET", Numer1 = 3 },
            ["CTASRESULT"] = new() { Codigo = "CTASRESULT", Texto1 = "4" },
            ["CTARESEJER"] = new() { Codigo = "CTARESEJER", Texto1 = "3105" },
        }),
        ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(supervisor),
    });

    /// <summary>
    /// The closing always runs as user 7 with supervisor false; sequence and event-log calls return
    /// defaults.
    /// </summary>
    private static CierreEjercicioService Cierre() => new(new Fabrica(), Usuario(7), Config(),
        Doble<IPkSequenceService>.Con(new()), Doble<IUseCaseEventLogService>.Con(new()));

    /// <summary>
    /// The period is the whole closed year, with the entry dated on its last day and business unit
    /// 1; every request sets SoloPrevisualizar.
    /// </summary>
    private static CierreEjercicioRequestDTO Pedido(ModoCierreEjercicio modo, bool apertura = false) => new()
    {
        Concepto = "CIERRE 2025", Modo = modo, SoloPrevisualizar = true, GrabarApertura = apertura,
        EjercicioDesde = new DateTime(2025, 1, 1), EjercicioHasta = new DateTime(2025, 12, 31), FechaAsiento = new DateTime(2025, 12, 31), UniNeg = 1
    };

    [Fact]
    public async Task Asiento_de_resultado_salda_ventas_y_gastos_contra_la_cuenta_de_resultado()
    {
        var r = await Cierre().ProcesarAsync(Pedido(ModoCierreEjercicio.Resultado));

        Assert.True(r.Success, r.Error?.Detail);
        var a = r.AsientoReal!;
        // 1000 on each side: the sales debit on one side, and the 300 expense plus the 700 result
        // on the other; entry 4 falls after the period, so its 50 is not counted.
        Assert.Equal(a.TotalDebe, a.TotalHaber);
        Assert.Equal(1000m, a.TotalDebe);
        // Sales 1000 credit are closed with a debit, expenses 300 debit with a credit; the gain of 700 is credited to the result account.
        Assert.Equal(1000m, a.Renglones.Single(x => x.Cuenta == "4101").Debe);
        Assert.Equal(300m, a.Renglones.Single(x => x.Cuenta == "4501").Haber);
        Assert.Equal(700m, a.Renglones.Single(x => x.Cuenta == "3105").Haber);
    }

    [Fact]
    public async Task Asiento_de_cierre_desbalanceado_no_se_arma_y_el_balanceado_tiene_apertura_espejo()
    {
        // Before the result entry the patrimonial accounts do not balance (the 700 gain is still in results).
        var sinResultado = await Cierre().ProcesarAsync(Pedido(ModoCierreEjercicio.Completo));
        // Cash stands at 1000 − 300 + 700 = 1400 debit against 500 capital plus 200 supplier, so
        // the 700 difference stops the entry and none is returned.
        Assert.False(sinResultado.Success);
        Assert.Null(sinResultado.AsientoReal);
        Assert.Contains("diferencia", sinResultado.Error!.Detail);

        using (var db = Base.Nuevo())
        {
            // Entry 50 posts the result by hand: it clears 4101 and 4501 and credits 700 to 3105,
            // which brings the credit side to 500 + 200 + 700 = 1400.
            db.Asientos.Add(new AsientosModel { Numero = 50, Asinum = 50, Fecha = new DateTime(2025, 12, 30), Concep = "RESULTADO", Compro = "", Tipo = 4, Respon = 7, Presup = false });
            db.Detasientos.Add(new DetasientosModel { Numero = 50, Reglon = 1, Cuenta = "4101", Tipo = "D", Monto = 1000m, Cencos = 1 });
            db.Detasientos.Add(new DetasientosModel { Numero = 50, Reglon = 2, Cuenta = "4501", Tipo = "H", Monto = 300m, Cencos = 1 });
            db.Detasientos.Add(new DetasientosModel { Numero = 50, Reglon = 3, Cuenta = "3105", Tipo = "H", Monto = 700m, Cencos = 1 });
            db.SaveChanges();
        }
        // The fixture is shared across the class, and the journal test expects 2000 of debits
        // without entry 50, so the removal must run even when an assertion fails.
        try
        {
            var r = await Cierre().ProcesarAsync(Pedido(ModoCierreEjercicio.Completo, apertura: true));
            Assert.True(r.Success, r.Error?.Detail);
            Assert.Equal(r.AsientoReal!.TotalDebe, r.AsientoReal.TotalHaber);
            // Cash 1400 debit is closed with a 1400 credit; the opening entry reverses it, the next day.
            Assert.Equal(1400m, r.AsientoReal.Renglones.Single(x => x.Cuenta == "1101").Haber);
            Assert.Equal(1400m, r.AsientoApertura!.Renglones.Single(x => x.Cuenta == "1101").Debe);
            // The opening's credit total equals the closing's debit total, because the opening
            // repeats the closing with the sides swapped.
            Assert.Equal(r.AsientoReal.TotalDebe, r.AsientoApertura.TotalHaber);
            Assert.Equal(new DateTime(2026, 1, 1), r.AsientoApertura.Fecha);
        }
        finally
        {
            using var db = Base.Nuevo();
            // ExecuteDelete runs straight in the database without loading rows; the lines are
            // removed before their header.
            db.Detasientos.Where(d => d.Numero == 50).ExecuteDelete();
            db.Asientos.Where(a => a.Numero == 50).ExecuteDelete();
        }
    }

    [Fact]
    public async Task Libro_diario_suma_debe_y_haber_iguales_y_solo_root_ve_asientos_de_root()
    {
        // The range covers both years, so entry 4 is in range and only the user's visibility can
        // leave it out.
        var filtros = new LibroDiarioFiltrosDTO { FechaDesde = new DateTime(2025, 1, 1), FechaHasta = new DateTime(2026, 12, 31), HojaInicial = 5 };

        var comun = await new LibroDiarioService(new Fabrica(), Usuario(7), Config(supervisor: false)).ConsultarAsync(filtros);
        Assert.True(comun.Success, comun.Error?.Detail);
        // Entries 1 to 3 add 1000 + 300 + 700 = 2000 of debit; entry 4, posted by the root user,
        // is not shown to user 7.
        Assert.Equal(2000m, comun.TotalDebe);
        Assert.Equal(comun.TotalDebe, comun.TotalHaber);
        // Three entries, not four.
        Assert.Equal(3, comun.TotalAsientos);
        // Entries are numbered from HojaInicial in date order: entry 3 (2 January) comes first.
        Assert.Equal(5, comun.Filas.First().Numero);
        Assert.Equal(3, comun.Filas.First().Asiento);

        var root = await new LibroDiarioService(new Fabrica(), Usuario(9), Config(supervisor: true)).ConsultarAsync(filtros);
        // Root also sees entry 4, so 2000 + 50.
        Assert.Equal(2050m, root.TotalDebe);
        Assert.Equal(root.TotalDebe, root.TotalHaber);
    }
}
