/*
 * Builds a real PostgreSQL test database holding only the tables RetencionesCalculoService reads,
 * seeds one provincial withholding with a two-step formula, and checks the result for a payment
 * applied to two invoices. CrearBase recreates the database from scratch on every run. It creates
 * the listed tables from the EF model's own create script, then drops NOT NULL from non-key
 * columns so the seed can set only the fields that matter, then inserts the rows. The test then
 * calls CalcularAsync with a request whose applications point at those invoices.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Withholdings on a payment (RetencionesCalculoService) on PostgreSQL (pg_ctlcluster 15 main start): the formula
// steps run over the payment totals, less the applied vouchers delivered outside the tax's province.
public class RetencionesCalculoTests
{
    /// <summary>
    /// Needs a PostgreSQL server listening locally with these credentials.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_retenciones_calculo";
    /// <summary>
    /// Only these tables are created; every other table in the model is skipped.
    /// </summary>
    private static readonly string[] Tablas = { "COMPROBANTES", "DETRETDINAMICAS", "CODIGOS_RETENCIONES", "EMPRESAS", "CUENTAS", "IMPUESTOS", "MOVCONTABLES", "LOCALIDADES" };

    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private static void CrearBase()
    {
        // Set before the first connection so DateTime values follow Npgsql's legacy timestamp
        // mapping.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // FORCE ends other sessions still attached, so pooled connections left by a previous
            // run cannot block the drop.
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_retenciones_calculo WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_retenciones_calculo", con).ExecuteNonQuery();
        }
        using var db = Nuevo();
        // Splits the model's script into statements, and only the CREATE TABLE statements for the
        // listed tables are executed.
        foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
        {
            var s = sentencia.Trim();
            // The trailing space in the match stops a short table name from matching a longer one
            // that starts with it. Braces are doubled because ExecuteSqlRaw reads single braces as
            // parameter placeholders.
            if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
        }
        // Columns the rows below leave empty may be null here; the keys stay required.
        db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
            FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
            END LOOP; END $$;");
        // Withholding RIB uses tax 3, of province 1 (locality 100); locality 200 lies in province 2.
        db.Comprobantes.Add(new ComprobantesModel { Codigo = "RIB", Descri = "RET. INGRESOS BRUTOS", Tipo = 7, Retenc = 1, Compor = "RETIMPUESTO=3;" });
        db.Codigos_Retenciones.Add(new Codigos_RetencionesModel { Codigo = "NETO", Descri = "NETO PAGADO" });
        db.Codigos_Retenciones.Add(new Codigos_RetencionesModel { Codigo = "RETEN", Descri = "RETENCION" });
        db.Detretdinamicas.Add(new DetretdinamicasModel { Numero = 1, Compro = "RIB", Codigo = "NETO", Orden = 1, Tipo = 2, Formul = "TOTPAGNET" });
        // The RETEN step uses NETO from the earlier step (Orden 1). With NETO at 500 it gives 500
        // × 0.03 = 15; with NETO at 100 or less it would give 0.
        db.Detretdinamicas.Add(new DetretdinamicasModel { Numero = 2, Compro = "RIB", Codigo = "RETEN", Orden = 2, Tipo = 2, Formul = "SI(NETO > 100, NETO * 0.03, 0)" });
        // Tax 3 belongs to province 1, and that province decides which applied invoices count.
        db.Impuestos.Add(new ImpuestosModel { Numero = 3, Provin = 1 });
        db.Localidades.Add(new LocalidadesModel { Numero = 100, Nombre = "DENTRO", Provin = 1, Pais = 1 });
        db.Localidades.Add(new LocalidadesModel { Numero = 200, Nombre = "FUERA", Provin = 2, Pais = 1 });
        db.Empresas.Add(new EmpresasModel { Numero = 1, Regiva = 1 });
        db.Cuentas.Add(new CuentasModel { Numint = 5, Regiva = 1 });
        // Invoice 10 (net 1000) is delivered outside the province, invoice 11 (net 500) inside.
        db.Movcontables.Add(new MovcontablesModel { Asient = 10, Compro = "FAC", Ctacte = 5, Neto1 = 1000m, Iva1 = 210m, Total = 1210m, Locent = 200 });
        // Locent 100 places this invoice in province 1, so its net of 500 is the only one that
        // counts.
        db.Movcontables.Add(new MovcontablesModel { Asient = 11, Compro = "FAC", Ctacte = 5, Neto1 = 500m, Iva1 = 105m, Total = 605m, Locent = 100 });
        db.SaveChanges();
    }

    [Fact]
    public async Task La_retencion_provincial_se_calcula_sobre_lo_aplicado_dentro_de_la_provincia()
    {
        CrearBase();
        using var db = Nuevo();
        // The aggregate amounts cover both invoices (net 1500), so a correct result must leave out
        // invoice 10's net of 1000 because of its delivery locality.
        var request = new RetencionCalculoRequestDTO
        {
            Cuenta = 5, Fecha = new DateTime(2026, 3, 15), NetoAplicado = 1500m, IvaAplicado = 315m, TotalAplicado = 1815m,
            Aplicaciones = new List<AplicacionLineaDTO>
            {
                new() { Asient = 10, Compro = "FAC", Aplica = 1210m, Signo = "+" },
                new() { Asient = 11, Compro = "FAC", Aplica = 605m, Signo = "+" }
            }
        };

        var r = await new RetencionesCalculoService().CalcularAsync(db, request, new ComprobanteConfigDTO { Tipo = 5 });

        // RIB is the only withholding voucher seeded, so exactly one result comes back.
        var rib = Assert.Single(r);
        Assert.Equal("RIB", rib.Comprobante);
        // Only the 500 delivered inside province 1 is withheld: 3% of 500.
        Assert.Equal(500m, rib.Detalle.Single(p => p.Codigo == "NETO").Valor);
        Assert.Equal(15m, rib.Total);
        // Every formula step evaluated without an error.
        Assert.All(rib.Detalle, p => Assert.Equal("OK", p.Estado));
    }
}
