using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// ver_orden_compra: la OC por su número, con lo entregado de cada renglón (los renglones que lo apuntan por
// CTRCOM) y lo facturado (los renglones contables aplicados a él con ORICON = 1).
public class OrdenCompraTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_oc";
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    [Fact]
    public async Task CadaRenglonMuestraLoEntregadoYLoFacturadoContraEl()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_oc WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_oc", con).ExecuteNonQuery();
        }
        using (var db = Nuevo())
        {
            // Only the CREATE TABLE statements of the listed tables run, with braces doubled for
            // ExecuteSqlRaw's format parsing.
            foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim()))
                if (new[] { "MOVNOCONTABLES", "DETMOVNOCONART", "CUENTAS", "DETCONXNOCONXART", "DETMOVCONTABLES" }.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ")))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            // Drops NOT NULL from every non-key column in the public schema, so the seed can fill
            // only the columns the tool reads.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Cuentas.Add(new CuentasModel { Numint = 7, Numero = 2001, Nombre = "PROVEEDOR SA" });
            // NROCOM is stored as twelve digits with no separator; the request's 0001-00004342
            // must find it, so the dashed form is matched as 0001 followed by 00004342.
            db.Movnocontables.Add(new MovnocontablesModel { Numint = 100, Compro = "OC1", Nrocom = "000100004342", Ctacte = 7, Fecha = DateTime.Today, Total = 1000m });
            // The order line's Ctrcom also points at itself; since delivered comes out as 4 and
            // not 14, the line's own row is not counted.
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 101, Numero = 100, Orden = 1, Codart = "A", Descri = "TORNILLO", Cantid = 10, Preuni = 5, Ctrcom = 101 });
            // Un remito entregó 4 del renglón 101.
            db.Movnocontables.Add(new MovnocontablesModel { Numint = 200, Compro = "RCO", Nrocom = "000100000001", Ctacte = 7, Fecha = DateTime.Today });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 201, Numero = 200, Orden = 1, Codart = "A", Descri = "TORNILLO", Cantid = 4, Ctrcom = 101 });
            // Una factura aplicó 3 al renglón 101; otro vínculo (ORICON 0) no es facturado contra la OC.
            db.Detmovcontables.Add(new DetmovcontablesModel { Asient = 300, Reglon = 1, Cantid = 3 });
            // Asiento 301 links 9 units with ORICON 0, which must not show up as invoiced.
            db.Detmovcontables.Add(new DetmovcontablesModel { Asient = 301, Reglon = 1, Cantid = 9 });
            db.Detconxnoconxart.Add(new DetconxnoconxartModel { Asient = 300, Reglon = 1, Numint = 101, Oricon = 1 });
            db.Detconxnoconxart.Add(new DetconxnoconxartModel { Asient = 301, Reglon = 1, Numint = 101, Oricon = 0 });
            db.SaveChanges();
        }
        // Agent principal for alias demo with company-wide scope, which the tool needs to read the
        // order.
        var contexto = new ToolExecutionContext(new AgentPrincipal("demo", "u", "Interno") { Alcance = AgentDataScope.Empresa },
            new AgentEventEmitter("s", "t", []), new HashSet<string>());

        var resultado = await new VerOrdenCompraTool(new Fabrica())
            .ExecuteAsync(JsonDocument.Parse("""{"numero":"0001-00004342"}""").RootElement, contexto, CancellationToken.None);

        Assert.False(resultado.IsError, resultado.ModelContent);
        // The line number, article, description and ordered quantity come first on the line.
        Assert.Contains("1 | A | TORNILLO | 10 | ", resultado.ModelContent);
        // The line ends with the delivered column and then the invoiced column: 4 and 3.
        Assert.EndsWith(" | 4 | 3\n", resultado.ModelContent);
    }
}
