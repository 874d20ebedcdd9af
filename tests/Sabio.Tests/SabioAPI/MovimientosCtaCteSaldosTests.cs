/*
 * Runs MovimientosCtaCteDomainService.ConsultarAsync against a real PostgreSQL database. The Base
 * fixture creates that database once for the class and seeds it. It builds only the tables the
 * query touches, taken from the EF model's create script. It then drops every non-key NOT NULL
 * constraint so the seeds can leave columns empty. The seed is five movements over three voucher
 * types and one cheque tied to the receipt's entry. The debtor and creditor tests read the same
 * data and expect balances of opposite sign.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Cuentas;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Account movements on PostgreSQL (pg_ctlcluster 15 main start), MovimientosCtaCteDomainService: the
// running balance starts with what the account carried before the range, only vouchers that affect
// the balance count (invoices to the debit of a debtor, receipts to its credit), and the final balance
// adds the cheques still in the portfolio.
public class MovimientosCtaCteSaldosTests : IClassFixture<MovimientosCtaCteSaldosTests.Base>
{
    /// <summary>
    /// xUnit builds this fixture once and shares it across the class's tests. The tests only read,
    /// so they do not disturb each other.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_ctacte";
        private static readonly string[] Tablas = { "MOVCONTABLES", "COMPROBANTES", "ASIENTOS", "COTIZACIONES", "V_CHEQUES3_1" };

        public Base()
        {
            // Npgsql's legacy timestamp handling accepts the DateTime values below, which have an
            // unspecified Kind. It is switched on before any connection is opened.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_ctacte WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_ctacte", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The script for the whole model is split into statements, and only the CREATE TABLE
            // statements for the five tables in Tablas are run. The trailing space in the prefix
            // keeps a table whose name merely starts the same way from matching.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // The seed models and the raw INSERT leave many columns unset. Dropping NOT NULL on
            // every column that is not part of a key lets those rows go in.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // FAC adds to a debtor's debit, REC adds to its credit, and PRE has Afesal false, so
            // it never moves the balance.
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "FAC", Descri = "FACTURA", Tipo = 1, Afesal = true, Signo = "+" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "REC", Descri = "RECIBO", Tipo = 4, Afesal = true, Signo = "-" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "PRE", Descri = "PRESUPUESTO", Tipo = 1, Afesal = false, Signo = "+" });
            Mov(db, 1, 10, "FAC", new DateTime(2026, 1, 10), 1000m);   // before the range
            Mov(db, 2, 10, "REC", new DateTime(2026, 2, 5), 400m);
            Mov(db, 3, 10, "FAC", new DateTime(2026, 2, 10), 300m);
            Mov(db, 4, 10, "PRE", new DateTime(2026, 2, 12), 999m);    // does not affect the balance
            Mov(db, 5, 11, "FAC", new DateTime(2026, 2, 15), 777m);    // another account
            db.SaveChanges();
            // The cheque matures ten days from today, so it is always still in the portfolio. It
            // is tied to entry 2, the receipt on account 10, and is worth 50.
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""V_CHEQUES3_1"" (""NUMINT"", ""ASIENT"", ""NUMEST"", ""FECVEN"", ""MONTO"", ""TERCER"", ""FECHA"", ""BANCO"", ""NUMERO"", ""MONEDA"", ""REGLON"", ""NROMOV"", ""CENCOS"", ""NUMSUC"")
                VALUES (1, 2, 1, CURRENT_DATE + 10, 50, 0, CURRENT_DATE, 1, 1, 1, 1, 1, 1, 1)");
        }

        /// <summary>
        /// Each call adds an entry and one movement with the same number, in currency 1. The
        /// voucher number is built from the entry number.
        /// </summary>
        private static void Mov(Contexto db, int asiento, int cuenta, string compro, DateTime fecha, decimal total)
        {
            db.Asientos.Add(new AsientosModel { Numero = asiento, Fecha = fecha, Concep = compro + " " + asiento, Compro = compro, Presup = false, Oculta = false });
            db.Movcontables.Add(new MovcontablesModel { Asient = asiento, Compro = compro, Nrocom = "00010000000" + asiento + "A", Ctacte = cuenta, Fecha = fecha, Total = total, Moneda = 1, Observ = "" });
        }

        /// <summary>
        /// Each caller gets its own context on the shared database and must dispose it.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// The filter covers account 10 only, with a date range that starts after movement 1 and ends
    /// after movement 5.
    /// </summary>
    private static MovimientosCtaCteFiltrosDTO Filtros(bool esDeud) => new()
    {
        CtaCte = 10, EsDeud = esDeud, Moneda = 1, FecDsd = new DateTime(2026, 2, 1), FecHst = new DateTime(2026, 2, 28)
    };

    [Fact]
    public async Task Deudor_arrastra_el_saldo_anterior_y_suma_los_cheques_en_cartera()
    {
        using var db = Base.Nuevo();
        var r = await new MovimientosCtaCteDomainService().ConsultarAsync(db, Filtros(esDeud: true), conNetos: false);

        // Movement 1 falls before the range, 4 is a PRE, and 5 belongs to account 11, so only 2
        // and 3 appear. The balance runs 1000 - 400 = 600, then 600 + 300 = 900.
        Assert.Equal(new[] { 2, 3 }, r.Items.Select(i => i.Asient));
        Assert.Equal((0m, 400m, 600m), (r.Items[0].Debe, r.Items[0].Haber, r.Items[0].Saldo));
        Assert.Equal((300m, 0m, 900m), (r.Items[1].Debe, r.Items[1].Haber, r.Items[1].Saldo));
        Assert.Equal(1000m, r.SaldoAnterior);
        // The period's own change is 300 - 400 = -100. The final balance adds the 50 in cheques:
        // 900 + 50 = 950.
        Assert.Equal(-100m, r.SaldoPeriodo);
        Assert.Equal(900m, r.Total);
        Assert.Equal(50m, r.ChequesPropios);
        Assert.Equal(950m, r.SaldoFinal);
    }

    [Fact]
    public async Task Acreedor_lleva_el_saldo_como_haber_menos_debe()
    {
        using var db = Base.Nuevo();
        var r = await new MovimientosCtaCteDomainService().ConsultarAsync(db, Filtros(esDeud: false), conNetos: false);

        // The same movements taken as credit minus debit give the debtor figures with the opposite
        // sign: -1000, then -600 and -900.
        Assert.Equal(-1000m, r.SaldoAnterior);
        Assert.Equal(new[] { -600m, -900m }, r.Items.Select(i => i.Saldo));
        Assert.Equal(-900m, r.Total);
    }
}
