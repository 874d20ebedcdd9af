/*
 * Runs four scenarios against PostgreSQL, each in its own freshly created database. Base builds
 * each database from the EF model's own create script, keeps only the named tables and removes NOT
 * NULL from non-key columns, so rows can be seeded with just the fields a test reads. Fabrica
 * hands every service a new context from that database. Usuario supplies the Alias and UserId
 * claims the services read, and Textos fills unset strings so seeded entities match how the model
 * reads them back. The weighbridge scenario fails validation before any database is needed. The
 * slaughter, cart and accounting scenarios check their results by reading the database back with a
 * fresh context.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using QuataTia.DTOs.Balanza;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Faenas;
using SabioAPI.Services.Transacciones;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

// On PostgreSQL (pg_ctlcluster 15 main start): the weighbridge's required fields, the slaughter sub-contexts on
// the company's engine and the week close under FAE_SEMANAS' own check, the cart line at the list price, and
// the /contable/* entry actions (ContablesService) over MOVCONTABLES only.
public class BalanzaFaenasCarritoContablesTests
{
    /// <summary>
    /// Each database name under this server is dropped and recreated, so those names must be
    /// reserved for tests.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// A non-empty authentication type makes the identity count as authenticated, and the claims
    /// provide the alias and user id.
    /// </summary>
    private static IHttpContextAccessor Usuario() => new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "test"), new Claim("UserId", "7")], "test")) }
    };

    /// <summary>
    /// The alias is ignored. Each call runs the delegate, so every service call gets its own
    /// context on the same test database.
    /// </summary>
    private sealed class Fabrica(Func<Contexto> nuevo) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => nuevo();
    }

    /// <summary>
    /// A fresh database with the model's CREATE TABLE of the tables named (all when none), NOT NULL dropped
    /// off the non-key columns so rows can be seeded with only what the test reads.
    /// </summary>
    private static Func<Contexto> Base(string nombre, bool comoEmpresa, params string[] tablas)
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // The name is interpolated into the SQL unquoted, so it must be a plain lower-case
            // identifier.
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand($"CREATE DATABASE {nombre}", con).ExecuteNonQuery();
        }
        // Clearing the pools keeps pooled connections to the dropped database, which had the same
        // name, from being reused.
        NpgsqlConnection.ClearAllPools();
        var opciones = new DbContextOptionsBuilder<Contexto>().UseNpgsql($"{Servidor};Database={nombre}");
        // As the company's database: names lower-cased by the program's own model customizer.
        if (comoEmpresa)
            opciones.ReplaceService<IModelCustomizer, SabioModelCustomizer>();
        // Every context shares these options, so each one sees the same naming as the tables
        // created here.
        Contexto Nuevo() => new(opciones.Options);
        using var db = Nuevo();
        // Quotes are stripped and the match ignores case. The trailing space after the name stops
        // "DEPOSITOS" from also matching a longer table name that starts with it.
        foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim()))
            if (s.StartsWith("CREATE TABLE") && (tablas.Length == 0 || tablas.Any(t => s.Replace("\"", "").StartsWith($"CREATE TABLE {t} ", StringComparison.OrdinalIgnoreCase))))
                db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
        // A column stays NOT NULL only if it appears in information_schema.key_column_usage, which
        // covers primary, unique and foreign keys. Every other column becomes nullable.
        db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
            FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
            END LOOP; END $$;");
        // The delegate is returned, and each context it creates must be disposed by the caller.
        return Nuevo;
    }

    /// <summary>The row's unset texts as empty, as the model reads them back (not null).</summary>
    private static T Textos<T>(T fila)
    {
        // Only writable string properties that are still null are set. Values already given and
        // non-string properties are left as they are.
        foreach (var p in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(fila) == null))
            p.SetValue(fila, "");
        return fila;
    }

    [Fact]
    public async Task Balanza_no_graba_una_tara_sin_vehiculo_ni_un_bruto_vacio()
    {
        // The context factory is null, which shows both checks reject the request before the
        // database is touched.
        var servicio = new BalanzaService(Usuario(), null!, Doble<IPkSequenceService>.Con(new()), Doble<IUseCaseEventLogService>.Con(new()));

        // The tare has no Vehiculo set, which triggers the missing-fields message.
        var tara = await servicio.GrabarTaraAsync(new GrabarTaraRequest { Cuenta = 5, Codart = "ARENA", Tara = 3000m });
        // An empty JSON object gives a request with no gross weight taken.
        var bruto = await servicio.GrabarBrutoAsync(1, JsonSerializer.Deserialize<GrabarBrutoRequest>("{}")!);

        Assert.Equal("Faltan el vehículo, el cliente o el producto.", tara.Error.Detail);
        Assert.Equal("Debe tomar el BRUTO antes de grabar.", bruto.Error.Detail);
    }

    [Fact]
    public async Task Faenas_lee_el_catalogo_de_desposte_con_el_motor_de_la_empresa_y_cierra_la_semana_en_C()
    {
        // This database uses the company's engine, with lower-case names and only the five tables
        // the test uses.
        var nuevo = Base("sabio_test_f28_faenas", true, "FAE_SEMANAS", "FAE_PLAN_FAENA", "FAE_PEDIDOS", "FAE_SUC_PARAM", "DEPOSITOS");
        using (var db = nuevo())
        {
            // The week's states as the model's own check allows them.
            var chequeo = typeof(Fae_SemanasModel).GetCustomAttribute<ChequeoAttribute>()!;
            // The constraint's name and condition come from ChequeoAttribute on the model, so
            // closing the week to "C" must satisfy the same rule that the model declares.
            db.Database.ExecuteSqlRaw($"ALTER TABLE fae_semanas ADD CONSTRAINT {chequeo.Nombre} {chequeo.Condicion}");
            // FAE_TIPDESPOSTE (a table of the slaughter patch, outside the model) as a company on Postgres holds it.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE fae_tipdesposte (numero integer PRIMARY KEY, nombre varchar(40), merma numeric(15,4), usaped char(1),
                famili char(1), usamult char(1), multval integer, multmin integer, partmed integer);
                INSERT INTO fae_tipdesposte VALUES (3, 'Cuarteo', 2, 'S', 'D', 'N', 0, 0, 50)");
            // Week 5 starts in state "A" and must end in "C".
            db.Fae_Semanas.Add(new Fae_SemanasModel { Numero = 5, Anio = 2026, Semana = 10, Fecdes = new DateTime(2026, 3, 2), Fechas = new DateTime(2026, 3, 8), Estado = "A" });
            db.SaveChanges();

            // The partmed column of 50 comes back as PartMedia.
            var (ok, tipos) = await FaeTipDesposteContext.ListarConEstadoAsync(db);
            Assert.True(ok);
            Assert.Equal(("Cuarteo", 50), (tipos.Single().Nombre, tipos.Single().PartMedia));
        }

        var fabrica = new Fabrica(nuevo);
        // The nulls are dependencies that closing the week does not reach in this test.
        var cierre = await new FaenasConsolidadoService(Usuario(), fabrica, new FaenasSemanasService(Usuario(), fabrica, null!, null!), new FaenasDiasEntregaService(), null!)
            .CerrarSemanaAsync(new ConsolidadoCerrarSemanaRequestDTO { Semana = 5 });

        Assert.True(cierre.Exito);
        using var leer = nuevo();
        // A fresh context reads the state from the database, not from an entity that is already
        // tracked.
        Assert.Equal("C", leer.Fae_Semanas.Single(s => s.Numero == 5).Estado);
    }

    [Fact]
    public async Task El_articulo_del_carrito_sale_al_precio_de_la_lista()
    {
        // This database keeps the model's default quoted upper-case names and includes every
        // table.
        var nuevo = Base("sabio_test_f28_carrito", false);
        using (var db = nuevo())
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""ARTICULOS"" (""CODIGO"", ""DESCRI"", ""MONEDA"", ""PRELIS"", ""COSREP"", ""BONIFI"", ""IMPINT"", ""IVA"", ""PORUTI"", ""UBICAC"", ""SUBRUB"", ""MODELO"") VALUES ('ART1', 'Yerba', 1, 100, 60, 0, 0, 21, 0, 1, 0, 0);
                INSERT INTO ""PRECIOS_X_LISTAPRE"" (""LISTA"", ""CODART"", ""PRECIO"", ""FECVIG"") VALUES (1, 'ART1', 150, '2026-01-01');");
        var sistema = Doble<ISistemaConfigService>.Con(new() { ["GetConfigComprobanteNoContableAsync"] = _ => Task.FromResult(new ComprobanteNoContableConfigDTO()) });
        var servicio = new ComprobantesNoContablesService(Usuario(), new Fabrica(nuevo), sistema, new PreciosService(), null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);

        // The article's PRELIS is 100 and the list row in force on the date is 150. Expecting 150
        // shows the list price wins.
        var r = await servicio.CalcularArticuloEnComprobanteAsync(new CalcularArticuloRequest { CodigoComprobante = "PED", CodigoArticulo = "ART1", Fecha = new DateTime(2026, 3, 2) });

        Assert.True(r.Success, r.Error);
        Assert.Equal(150m, r.Articulo.PrecioUnitario);
    }

    [Fact]
    public async Task Contable_anula_solo_movimientos_contables_y_con_las_reglas_de_la_consulta()
    {
        // The accounting database includes all tables. FAA vouchers go to MOVCONTABLES and PED
        // vouchers to MOVNOCONTABLES.
        var nuevo = Base("sabio_test_f28_contables", false);
        using (var db = nuevo())
        {
            db.Comprobantes.AddRange(Textos(new ComprobantesModel { Codigo = "FAA", Tipo = 1, Tabla = "MOVCONTABLES" }),
                Textos(new ComprobantesModel { Codigo = "PED", Tipo = 3, Tabla = "MOVNOCONTABLES" }));
            // V_COMPROBANTES_BASE is a plain table here, seeded with the three entries the
            // consultation reads.
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""V_COMPROBANTES_BASE"" (""ASIENT"", ""COMPRO"", ""TABLA"", ""CTACTE"") VALUES (7, 'FAA', 'MOVCONTABLES', 1), (9, 'FAA', 'MOVCONTABLES', 1), (8, 'PED', 'MOVNOCONTABLES', 1);");
            // Entry 7 has no CAE, while entry 9 carries one.
            db.Movcontables.AddRange(Textos(new MovcontablesModel { Asient = 7, Compro = "FAA", Ctacte = 1, Forpag = 1 }),
                Textos(new MovcontablesModel { Asient = 9, Compro = "FAA", Ctacte = 1, Forpag = 1, Nrocae = "7412" }));
            db.Movnocontables.Add(Textos(new MovnocontablesModel { Numint = 8, Compro = "PED" }));
            db.SaveChanges();
        }
        var fabrica = new Fabrica(nuevo);
        // Every permission is granted and no parameters exist, so only the rules on the entries
        // decide the outcome.
        var sistema = Doble<ISistemaConfigService>.Con(new()
        {
            ["TienePermisoAsync"] = _ => Task.FromResult(true),
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>())
        });
        var acciones = new ConsultaComprobantesAccionesService(fabrica, Usuario(), sistema, new ComprobantesBorradoCascadaService(fabrica),
            Doble<IUseCaseEventLogService>.Con(new()), Doble<IReportesConDbContextService>.Con(new()), Doble<ICaeWslspAjusteService>.Con(new()),
            Doble<ITrazabilidadComprobantesService>.Con(new()), Doble<IArchivoTemporalService>.Con(new()));
        var contables = new ContablesService(Usuario(), fabrica, Doble<IComprobantesContablesService>.Con(new()), acciones);

        // Entry 7 has no CAE, so it is annulled.
        Assert.True(contables.AnularMovimientoContable("7").Success);
        // Entry 9 is refused, and the message shows its CAE.
        Assert.Equal("No se puede anular porque tiene CAE: 7412", contables.AnularMovimientoContable("9").Error.Detail);
        // Number 8 exists only in MOVNOCONTABLES, so it is not found as an accounting entry.
        Assert.Equal("No existe el movimiento contable 8.", contables.AnularMovimientoContable("8").Error.Detail);
        // A non-numeric id fails instead of throwing.
        Assert.False(contables.EliminarMovimientoContable("siete").Success);

        using var leer = nuevo();
        Assert.NotNull(leer.Movcontables.Single(m => m.Asient == 7).Fecanu);
        Assert.Null(leer.Movcontables.Single(m => m.Asient == 9).Fecanu);
        // The non-accounting row stays untouched.
        Assert.Null(leer.Movnocontables.Single(m => m.Numint == 8).Anular);
    }
}
