/*
 * Tests the picking flow of BuhoPedidosService in three groups. BuhoPickingTests needs no
 * database. Its service gets null collaborators and a configuration proxy that returns no
 * parameters, so each test shows at which stage a request stops: validation (400), session
 * (SESION_VENCIDA) or missing picking configuration (422). The v1 PedidosService is also checked
 * to answer 401 without an environment. BuhoPickingEstadosTests and BuhoEquiposProductividadTests
 * each share one class fixture. That fixture drops and recreates a local PostgreSQL database,
 * creates only its listed tables, seeds rows, and hands the services fresh contexts through a
 * factory. Picking tests use distinct order numbers because they write to the same shared
 * database.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.BuhoV2;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services;
using SabioAPI.Services.BuhoV2;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Búho, picking de pedidos: a qué estados puede pasar una línea (preparada, salteada, sin stock) y
/// qué se rechaza antes de tocar la base; cómo se muestra el número del pedido.
/// </summary>
public class BuhoPickingTests
{
    // ISistemaConfigService sin el parámetro PEDPICKING: la empresa no tiene picking configurado.
    public class SinPicking : DispatchProxy
    {
        /// <summary>
        /// Only GetParametrosAsync is answered, and it returns an empty dictionary, so no
        /// PEDPICKING parameter exists. Any other member throws NotSupportedException, so a test
        /// fails if the service calls into configuration in any other way.
        /// </summary>
        protected override object? Invoke(MethodInfo? metodo, object?[]? args) =>
            metodo!.Name == nameof(ISistemaConfigService.GetParametrosAsync)
                ? Task.FromResult(new Dictionary<string, ParametrosModel>())
                : throw new NotSupportedException(metodo.Name);
    }

    /// <summary>
    /// The context factory and two other dependencies are null, so every test using this helper
    /// must be turned away before the service reaches them. With conSesion false, the identity
    /// carries neither an Alias nor a UserId claim.
    /// </summary>
    private static BuhoPedidosService Servicio(bool conSesion = true)
    {
        // The collection expression [] gives an empty Claim array for the case without a session.
        var claims = conSesion ? new[] { new Claim("Alias", "demo"), new Claim("UserId", "5") } : [];
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test")) }
        };
        return new BuhoPedidosService(http, null!, DispatchProxy.Create<ISistemaConfigService, SinPicking>(), null!, null!);
    }

    /// <summary>
    /// Cantidad defaults to 1, so a test that only varies the state still passes the quantity
    /// check.
    /// </summary>
    private static LineaCambioBuhoRequest Cambio(string estado, decimal cantidad = 1) =>
        new() { Estado = estado, Cantidad = cantidad };

    /// <summary>
    /// The test expects both sinstock and sin_stock to pass, as well as an upper-case value padded
    /// with spaces.
    /// </summary>
    [Theory]
    [InlineData("preparada")]
    [InlineData("salteada")]
    [InlineData("sinstock")]
    [InlineData("sin_stock")]
    [InlineData("  PREPARADA ")]
    public async Task Los_estados_de_linea_validos_pasan_la_validacion(string estado)
    {
        // Aceptado, sigue hasta la configuración del picking, que esta empresa no tiene.
        var r = await Servicio().CambiarLineaAsync(10, 1, Cambio(estado));
        // Success is false even for a valid state. What tells it apart from a rejection is the 422
        // SIN_CONFIG_PICKING title instead of the 400 DATO_INVALIDO below.
        Assert.False(r.Success);
        Assert.Equal("SIN_CONFIG_PICKING", r.Error!.ErrorTitle);
        Assert.Equal(422, r.Error.StatusCode);
    }

    [Theory]
    [InlineData("completo")]
    [InlineData("pendiente")]
    [InlineData("")]
    public async Task Otro_estado_de_linea_se_rechaza(string estado)
    {
        // The expected title here is DATO_INVALIDO, not SIN_CONFIG_PICKING, so an unknown or empty
        // state is rejected before the picking configuration is read.
        var r = await Servicio().CambiarLineaAsync(10, 1, Cambio(estado));
        Assert.False(r.Success);
        Assert.Equal("DATO_INVALIDO", r.Error!.ErrorTitle);
        Assert.Equal(400, r.Error.StatusCode);
    }

    [Fact]
    public async Task Cantidad_negativa_se_rechaza_y_sin_sesion_no_se_cambia_nada()
    {
        // A valid state with a quantity of -1 is still rejected as DATO_INVALIDO, so the quantity
        // is checked as well.
        var negativa = await Servicio().CambiarLineaAsync(10, 1, Cambio("preparada", -1));
        Assert.Equal("DATO_INVALIDO", negativa.Error!.ErrorTitle);

        // Without claims the expected error is SESION_VENCIDA, even though the state and the
        // quantity are both valid.
        var sinSesion = await Servicio(conSesion: false).CambiarLineaAsync(10, 1, Cambio("preparada"));
        Assert.False(sinSesion.Success);
        Assert.Equal("SESION_VENCIDA", sinSesion.Error!.ErrorTitle);
    }

    [Fact]
    public async Task Sin_picking_configurado_la_lista_queda_vacia_y_tomar_se_rechaza()
    {
        // Without configuration, listing is expected to succeed with an empty Pedidos collection
        // rather than report an error.
        var lista = await Servicio().ListarAsync();
        Assert.Empty(lista.Pedidos);

        // Unlike ListarAsync, TomarAsync reports the missing configuration as a failure.
        var tomar = await Servicio().TomarAsync(10);
        Assert.False(tomar.Success);
        Assert.Equal("SIN_CONFIG_PICKING", tomar.Error!.ErrorTitle);
    }

    // IEntornoManager que no resuelve el entorno: sesión vencida o sin empresa.
    public class SinEntorno : DispatchProxy
    {
        /// <summary>
        /// Every call returns a completed Task holding a null Entorno, whatever member was invoked.
        /// The proxy therefore fits only members whose return type is Task&lt;SylaVel.Entorno&gt;.
        /// </summary>
        protected override object? Invoke(MethodInfo? metodo, object?[]? args) => Task.FromResult<SylaVel.Entorno>(null!);
    }

    [Fact]
    public async Task Los_pedidos_de_la_v1_sin_entorno_ni_alias_no_salen_bien()
    {
        // This HttpContext has no user claims at all, not even an Alias.
        var http = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
        // The last two dependencies are null, so both calls below have to fail on the missing
        // environment before they would use them.
        var v1 = new PedidosService(http, DispatchProxy.Create<IEntornoManager, SinEntorno>(), null!, null!);

        // Both the header list and the single-order check are expected to answer 401 without an
        // environment.
        var cabeceras = await v1.ObtenerCabeceraPedidosAsync();
        Assert.False(cabeceras.Success);
        Assert.Equal(401, cabeceras.Error!.StatusCode);
        var chequeo = await v1.CheckearPedidoAsync(1);
        Assert.False(chequeo.Success);
        Assert.Equal(401, chequeo.Error!.StatusCode);
    }

    [Theory]
    [InlineData("000100000123A", "A-0001-00000123")]
    [InlineData(" 0001000001 ", "0001000001")]
    [InlineData(null, "")]
    public void El_numero_del_pedido_se_muestra_con_letra_y_punto_de_venta(string? nrocom, string esperado)
    {
        // Per the cases: "000100000123A" is shown as "A-0001-00000123", the padded ten-character
        // value is only trimmed, and null becomes an empty string.
        Assert.Equal(esperado, BuhoPedidosService.NumeroParaMostrar(nrocom));
    }
}

/// <summary>
/// Búho, picking de pedidos sobre PostgreSQL (pg_ctlcluster 15 main start): cómo cambian de estado las
/// líneas de picking de un pedido al tomarlo, al cargar una línea y al devolverlo.
/// </summary>
public class BuhoPickingEstadosTests : IClassFixture<BuhoPickingEstadosTests.Base>
{
    /// <summary>
    /// xUnit builds this fixture once for the class. Its constructor recreates the database so
    /// every run starts from the same seed, and the static helpers open a fresh context for each
    /// setup or check.
    /// </summary>
    public sealed class Base
    {
        /// <summary>
        /// This server string has no database. Cadena appends the test database, and the
        /// constructor connects to the postgres maintenance database to drop and create it.
        /// </summary>
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_picking";
        /// <summary>
        /// Only these tables are created from the model's script. Every other table in the model is
        /// skipped.
        /// </summary>
        private static readonly string[] Tablas =
            { "MOVNOCONTABLES", "DETMOVNOCONART", "UBICACIONES_ART", "USUARIOS", "ARTICULOS", "MOVSERIALESNOCON", "SERIALES" };

        public Base()
        {
            // This is set before the first Npgsql connection opens. It enables the legacy
            // timestamp mapping, so DateTime.Today values with an unspecified kind can be written.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends other sessions on that database, so a connection left open by
                // an earlier run does not block the drop.
                using var drop = new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_picking WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_picking", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // GenerateCreateScript emits DDL for the whole model, and splitting on ";\n" yields
            // one statement per piece.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The match requires the quoted table name followed by a space, so a table whose
                // name only begins with a listed name is not created. Braces are doubled because
                // ExecuteSqlRaw treats {n} as format placeholders, and literal braces in the DDL
                // would otherwise break it.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // NOT NULL is dropped from every column that is not part of a key. Seed rows can then
            // leave out columns the tests do not set, while key columns keep the constraint.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Users 5 and 6 are the two operators the tests log in as through Operario, both in
            // warehouse 1.
            db.Usuarios.Add(new UsuariosModel { Numero = 5, Nombre = "OPERARIO", Deposi = 1 });
            db.Usuarios.Add(new UsuariosModel { Numero = 6, Nombre = "OTRO", Deposi = 1 });
            // Posición 1 de picking; la 2 no es de picking.
            db.Ubicaciones_Art.Add(new Ubicaciones_ArtModel { Numero = 1, Codigo = "A-01", Deposi = 1, Picking = true, Manual = false });
            // Position 2 has Picking set to false, so an order line placed there is outside
            // picking.
            db.Ubicaciones_Art.Add(new Ubicaciones_ArtModel { Numero = 2, Codigo = "DEP", Deposi = 1, Picking = false });
            db.SaveChanges();
            // This must run after SaveChanges, because it only fills the NULLs that the inserted
            // rows left behind.
            Completar(db);
        }

        // The model reads its text columns as non-null strings: what the rows leave empty is ''.
        private static void Completar(Contexto db) => db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
            FOR c IN SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = 'public'
                AND data_type IN ('character varying', 'text', 'character') LOOP
                EXECUTE format('UPDATE %I SET %I = '''' WHERE %I IS NULL', c.table_name, c.column_name, c.column_name);
            END LOOP; END $$;");

        /// <summary>
        /// Each call opens a new, untracked context on the test database. Setup, the service and
        /// the checks never share tracked entities, and each caller disposes its own context.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

        /// <summary>Un pedido disponible (estado 1) con dos líneas en picking y una fuera.</summary>
        public static void Pedido(int numero)
        {
            using var db = Nuevo();
            // Compro PED and Estado 1 match the PEDPICKING parameter that Operario's configuration
            // double returns: Texto1 PED and Numer1 1.
            db.Movnocontables.Add(new MovnocontablesModel { Numint = numero, Compro = "PED", Nrocom = "000100000123A", Estado = 1, Fecha = DateTime.Today });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = numero * 10 + 1, Numero = numero, Codart = "A", Descri = "ARTICULO A", Cantid = 3, Ubicar = 1 });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = numero * 10 + 2, Numero = numero, Codart = "B", Descri = "ARTICULO B", Cantid = 2, Ubicar = 1 });
            // Line C sits at position 2, which is not a picking position, so the tests expect its
            // state to stay untouched.
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = numero * 10 + 3, Numero = numero, Codart = "C", Descri = "ARTICULO C", Cantid = 1, Ubicar = 2 });
            db.SaveChanges();
            // Completar runs again so that the order and its lines read back with '' instead of
            // NULL in their text columns.
            Completar(db);
        }

        /// <summary>
        /// Reads the order's lines without tracking, keyed by Numint, as (state, operator, prepared
        /// quantity). A fresh context on each call sees whatever the service has already committed.
        /// </summary>
        public static Dictionary<int, (short? Estado, short? Usuari, decimal? Prepar)> Lineas(int numero)
        {
            using var db = Nuevo();
            return db.Detmovnoconart.AsNoTracking().Where(d => d.Numero == numero)
                .ToDictionary(d => d.Numint, d => (d.Estado, d.Usuari, d.Prepar));
        }
    }

    public Base Datos { get; }
    /// <summary>
    /// xUnit passes in the shared fixture, and creating it is what prepares the database before the
    /// first test runs.
    /// </summary>
    public BuhoPickingEstadosTests(Base datos) => Datos = datos;

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored, and every request the service makes gets a fresh context on the
        /// test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// The UserId claim is the operator number, so Operario(5) and Operario(6) act as the two
    /// seeded users on the same order. Besides the configuration, the event log and live-update
    /// dependencies are empty doubles.
    /// </summary>
    private static BuhoPedidosService Operario(int usuario) => new(
        new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "demo"), new Claim("UserId", usuario.ToString()) }, "test"))
            }
        },
        new Fabrica(),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            // Picking de los PED en estado 1.
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>
            {
                ["PEDPICKING"] = new() { Codigo = "PEDPICKING", Texto1 = "PED", Numer1 = 1, Numer2 = 30 },
            }),
        }),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
        ContabilidadAsientosTests.Doble<IBuhoEnVivo>.Con(new()));

    [Fact]
    public async Task Una_posicion_que_no_existe_ni_por_codigo_ni_por_numero_da_404()
    {
        var sesion = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "demo"), new Claim("UserId", "5") }, "test"));
        var stock = new BuhoStockService(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = sesion } }, new Fabrica(), null!);
        var r = await stock.UbicacionAsync("9");
        Assert.False(r.Success);
        Assert.Equal(("UBICACION_INEXISTENTE", 404), (r.Error!.ErrorTitle, r.Error.StatusCode));
    }

    [Fact]
    public async Task Tomar_pasa_a_en_proceso_solo_las_lineas_de_picking_y_bloquea_a_otro_operario()
    {
        Base.Pedido(100);
        // The result is not checked here; the test asserts on the stored lines instead.
        await Operario(5).TomarAsync(100);

        var lineas = Base.Lineas(100);
        Assert.Equal(((short?)1, (short?)5), (lineas[1001].Estado, lineas[1001].Usuari));
        Assert.Equal(((short?)1, (short?)5), (lineas[1002].Estado, lineas[1002].Usuari));
        Assert.Null(lineas[1003].Estado);

        // A second operator taking the same order fails with PEDIDO_TOMADO, and the first operator
        // still owns the lines.
        var otro = await Operario(6).TomarAsync(100);
        Assert.False(otro.Success);
        Assert.Equal("PEDIDO_TOMADO", otro.Error!.ErrorTitle);
        Assert.Equal((short?)5, Base.Lineas(100)[1001].Usuari);
    }

    [Fact]
    public async Task Una_linea_cargada_queda_terminada_con_lo_preparado_y_no_acepta_mas_de_lo_pedido()
    {
        Base.Pedido(200);
        var operario = Operario(5);
        await operario.TomarAsync(200);

        var demas = await operario.CambiarLineaAsync(200, 2001, new LineaCambioBuhoRequest { Estado = "preparada", Cantidad = 4 });
        Assert.Equal("CANTIDAD_EXCEDE", demas.Error!.ErrorTitle);
        Assert.Equal((short?)1, Base.Lineas(200)[2001].Estado);

        // Preparing 2 of the 3 units is accepted and still finishes the line: state 2 with Prepar
        // 2.
        var cargada = await operario.CambiarLineaAsync(200, 2001, new LineaCambioBuhoRequest { Estado = "preparada", Cantidad = 2 });
        Assert.True(cargada.Success);
        Assert.Equal(((short?)2, (decimal?)2), (Base.Lineas(200)[2001].Estado, Base.Lineas(200)[2001].Prepar));
    }

    [Fact]
    public async Task Devolver_vuelve_a_pendiente_lo_tomado_y_lo_salteado_pero_no_lo_terminado()
    {
        Base.Pedido(300);
        var operario = Operario(5);
        await operario.TomarAsync(300);
        await operario.CambiarLineaAsync(300, 3001, new LineaCambioBuhoRequest { Estado = "preparada", Cantidad = 3 });
        await operario.CambiarLineaAsync(300, 3002, new LineaCambioBuhoRequest { Estado = "salteada" });
        Assert.Equal((short?)3, Base.Lineas(300)[3002].Estado);

        // Returning the order is expected to reset the skipped line to 0 and leave the finished
        // line in state 2.
        await operario.DevolverAsync(300);

        var lineas = Base.Lineas(300);
        Assert.Equal((short?)2, lineas[3001].Estado);
        Assert.Equal((short?)0, lineas[3002].Estado);
    }
}

/// <summary>
/// Búho, productividad de los equipos sobre PostgreSQL: de lo que el log dice que un equipo tomó y terminó,
/// las líneas de picking de ese pedido cuentan por su estado y su operario (preparadas con sus unidades,
/// salteadas, sin stock como faltante); las de otro operario o fuera de picking no cuentan.
/// </summary>
public class BuhoEquiposProductividadTests : IClassFixture<BuhoEquiposProductividadTests.Base>
{
    /// <summary>
    /// Unlike the picking fixture, this one seeds its single order, its lines and its logs all at
    /// once, and no test changes them.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_equipos";
        /// <summary>
        /// LOGS and CUENTAS are added to the table list because productivity reads the log.
        /// </summary>
        private static readonly string[] Tablas =
            { "LOGS", "MOVNOCONTABLES", "DETMOVNOCONART", "UBICACIONES_ART", "USUARIOS", "CUENTAS" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_equipos WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_equipos", con);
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
            db.Usuarios.Add(new UsuariosModel { Numero = 5, Nombre = "OPERARIO", Deposi = 1 });
            db.Usuarios.Add(new UsuariosModel { Numero = 6, Nombre = "OTRO", Deposi = 1 });
            db.Ubicaciones_Art.Add(new Ubicaciones_ArtModel { Numero = 1, Codigo = "A-01", Deposi = 1, Picking = true, Manual = false });
            db.Ubicaciones_Art.Add(new Ubicaciones_ArtModel { Numero = 2, Codigo = "DEP", Deposi = 1, Picking = false });
            // The order and the log rows are dated Ayer, and the test queries the same day, so the
            // seed and the query always line up.
            db.Movnocontables.Add(new MovnocontablesModel { Numint = 100, Compro = "PED", Nrocom = "000100000123A", Estado = 2, Fecha = Ayer });
            // Preparada, salteada y sin stock por el operario 5; otra preparada por el 6; una fuera de picking.
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 1001, Numero = 100, Codart = "A", Descri = "ARTICULO A", Cantid = 3, Prepar = 3, Ubicar = 1, Estado = 2, Usuari = 5 });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 1002, Numero = 100, Codart = "B", Descri = "ARTICULO B", Cantid = 2, Ubicar = 1, Estado = 3, Usuari = 5 });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 1003, Numero = 100, Codart = "C", Descri = "ARTICULO C", Cantid = 1, Prepar = 0, Ubicar = 1, Estado = 4, Usuari = 5 });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 1004, Numero = 100, Codart = "D", Descri = "ARTICULO D", Cantid = 4, Prepar = 4, Ubicar = 1, Estado = 2, Usuari = 6 });
            db.Detmovnoconart.Add(new DetmovnoconartModel { Numint = 1005, Numero = 100, Codart = "E", Descri = "ARTICULO E", Cantid = 5, Prepar = 5, Ubicar = 2, Estado = 2, Usuari = 5 });
            // Only the header's Winuse and Winnet are used. Both are copied into the two log rows
            // so that both point to the same device.
            var equipo = new BuhoEquipoCabecera("abc123", "Tablet 1", "Pixel", "1.0", null, null, null, null, null, null, null);
            // The BUHOTOMADO and BUHOPEDIDO entries for user 5 with Pknume 100 are what tie order
            // 100 to the device.
            db.Logs.Add(new LogsModel { Numero = 1, Usuari = 5, Fecha = Ayer, Hora = "09:00:00", Casous = "BUHOTOMADO", Pknume = 100, Observ = "PED 0001-00000123: tomó 3 líneas", Winuse = equipo.Winuse, Winnet = equipo.Winnet });
            db.Logs.Add(new LogsModel { Numero = 2, Usuari = 5, Fecha = Ayer, Hora = "09:30:00", Casous = "BUHOPEDIDO", Pknume = 100, Observ = "PED 0001-00000123", Winuse = equipo.Winuse, Winnet = equipo.Winnet });
            db.SaveChanges();
            // Fills NULL text columns with '' after SaveChanges, the same way Completar does in
            // the picking fixture.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = 'public'
                    AND data_type IN ('character varying', 'text', 'character') LOOP
                    EXECUTE format('UPDATE %I SET %I = '''' WHERE %I IS NULL', c.table_name, c.column_name, c.column_name);
                END LOOP; END $$;");
        }

        /// <summary>
        /// This is recomputed from today's date on every read, for both the seed and the query.
        /// </summary>
        public static DateTime Ayer => DateTime.Today.AddDays(-1);

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// The fixture argument is discarded; taking it only makes xUnit build the database first.
    /// </summary>
    public BuhoEquiposProductividadTests(Base _) { }

    /// <summary>
    /// The live-device list is empty and the stock lookup always fails, so the totals can only come
    /// from the logs and the order lines.
    /// </summary>
    private static BuhoEquiposService Servicio() => new(
        new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "equipos"), new Claim("UserId", "5") }, "test"))
            }
        },
        new Fabrica(),
        ContabilidadAsientosTests.Doble<IBuhoEquiposEnVivo>.Con(new() { ["Todos"] = _ => new List<EquipoVivoBuhoDTO>() }),
        ContabilidadAsientosTests.Doble<IBuhoStockService>.Con(new() { ["DondeHayAsync"] = _ => Task.FromResult(new DondeHayBuhoDTO { Success = false }) }),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

    [Fact]
    public async Task Cuentan_las_lineas_de_picking_del_operario_por_su_estado()
    {
        // The range starts and ends on Ayer, so it covers exactly the day of the seeded logs.
        var r = await Servicio().ProductividadAsync(Base.Ayer, Base.Ayer, "equipo");

        Assert.True(r.Success, r.Error?.Detail);
        Assert.Equal(1, r.Total.Pedidos);
        Assert.Equal(1, r.Total.Lineas);        // sólo la A: la D es de otro operario y la E no es de picking
        // The 3 units come only from line A, because D and E were excluded.
        Assert.Equal(3m, r.Total.Unidades);
        Assert.Equal(1, r.Total.Salteadas);
        Assert.Equal(1, r.Total.SinStock);
        // Only line C is out of stock, once, so the shortage list has a single entry C with Veces
        // 1.
        var faltante = Assert.Single(r.Faltantes);
        Assert.Equal(("C", 1), (faltante.Codart, faltante.Veces));
    }
}
