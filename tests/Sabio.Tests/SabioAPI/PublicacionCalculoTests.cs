/*
 * Checks how prices and stock are worked out and sent to Mercado Libre and Tiendanube.
 * PublicacionCalculoTests calls the static helpers of MercadoLibreCalculo and TiendanubeCalculo
 * with plain numbers. MercadoLibreEnvioTests builds an account map and its links in memory,
 * invokes the private Armar of MercadoLibrePublicador by reflection and reads back each request
 * body. MercadoLibreCalculoBaseTests runs CalcularAsync against a Postgres database that a class
 * fixture drops, rebuilds and seeds once. The stock and price services there are scripted doubles,
 * so only recargo, marca, cotización and the sync flag come from the seeded rows.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;
using QuataTia.DTOs.MercadoLibre;
using SabioAPI.Services.MercadoLibre;
using SabioAPI.Services.Tiendanube;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Lo que se decide al mandar precio y stock a Mercado Libre y a Tiendanube: redondeo del precio,
/// excepción que aplica, stock publicado (resguardo, porcentaje, tope, mínimo, sin control) y oferta.
/// </summary>
public class PublicacionCalculoTests
{
    // ── Mercado Libre: precio ──
    [Theory]
    [InlineData(1234, 100, 0, 1300)]     // múltiplo hacia arriba
    [InlineData(1234, 100, 90, 1290)]    // terminado en 90
    [InlineData(1290, 100, 90, 1290)]    // ya termina en 90: queda
    [InlineData(1234, 100, 150, 1300)]   // terminación imposible: se ignora
    [InlineData(12.345, 0, 0, 12.35)]    // sin múltiplo: a centavos, la mitad hacia arriba
    public void MercadoLibre_Redondear_nunca_baja_el_precio(decimal valor, decimal multiplo, decimal terminaEn, decimal esperado)
        => Assert.Equal(esperado, MercadoLibreCalculo.Redondear(valor, multiplo, terminaEn));

    // ── Mercado Libre: excepción ──
    [Fact]
    public void MercadoLibre_Excepcion_marca_antes_que_subrubro_antes_que_rubro()
    {
        // Each exception matches on its own Tipo and Numero, and all three sit in one list in
        // rubro, subrubro, marca order.
        var rubro = new MercadoLibreExcepcionDTO { Tipo = "rubro", Numero = 1 };
        var subrubro = new MercadoLibreExcepcionDTO { Tipo = "subrubro", Numero = 2 };
        var marca = new MercadoLibreExcepcionDTO { Tipo = "marca", Numero = 3 };
        var reglas = new MercadoLibreReglasDTO { Excepciones = [rubro, subrubro, marca] };

        // Arguments are rubro, subrubro and marca. With all three matching, the marca exception
        // wins even though it is last in the list, so list order does not decide.
        Assert.Same(marca, MercadoLibreCalculo.Excepcion(reglas, 1, 2, 3));
        // With marca 9 matching nothing, subrubro 2 is the most specific match left.
        Assert.Same(subrubro, MercadoLibreCalculo.Excepcion(reglas, 1, 2, 9));
        Assert.Same(rubro, MercadoLibreCalculo.Excepcion(reglas, 1, 8, 9));
        Assert.Null(MercadoLibreCalculo.Excepcion(reglas, 7, 8, 9));
    }

    // ── Mercado Libre: stock ──
    [Fact]
    public void MercadoLibre_Stock_entero_menos_resguardo_nunca_negativo()
    {
        var reglas = new MercadoLibreReglasDTO();
        // The fourth argument is the quantity and the fifth the resguardo: 17.6 is floored to 17,
        // minus 2 gives 15.
        Assert.Equal(15, MercadoLibreCalculo.Stock(reglas, null, false, 17.6m, 2));
        // 3 minus 5 would be −2, and the result is clamped to 0.
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, null, false, 3m, 5));
    }

    [Fact]
    public void MercadoLibre_Stock_porcentaje_tope_y_minimo()
    {
        // 50 % of 15 is 7.5, truncated to 7. On the next line a PorcentajeStock of 0 leaves the
        // stock whole instead of zeroing it.
        Assert.Equal(7, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { PorcentajeStock = 50 }, null, false, 15m, 0));
        Assert.Equal(15, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { PorcentajeStock = 0 }, null, false, 15m, 0));
        // StockMaximo caps the 15 units at 5.
        Assert.Equal(5, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { StockMaximo = 5 }, null, false, 15m, 0));
        // El tope de la excepción reemplaza al general.
        Assert.Equal(3, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { StockMaximo = 5 }, new MercadoLibreExcepcionDTO { StockMaximo = 3 }, false, 15m, 0));
        // Debajo del mínimo para publicar, va en cero.
        Assert.Equal(0, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { MinimoParaPublicar = 4 }, null, false, 3m, 0));
        // At exactly the minimum the stock is published, so only quantities strictly below
        // MinimoParaPublicar go out as zero.
        Assert.Equal(4, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { MinimoParaPublicar = 4 }, null, false, 4m, 0));
    }

    [Fact]
    public void MercadoLibre_Stock_sin_control_y_excepcion_sin_stock()
    {
        var reglas = new MercadoLibreReglasDTO { StockSinControl = 10 };
        // With the third argument true the quantity is ignored and the rule's fixed
        // StockSinControl is published. A negative fixed value is clamped to 0 on the next line.
        Assert.Equal(10, MercadoLibreCalculo.Stock(reglas, null, true, 0m, 0));
        Assert.Equal(0, MercadoLibreCalculo.Stock(new MercadoLibreReglasDTO { StockSinControl = -3 }, null, true, 0m, 0));
        // La excepción sin stock gana a todo, también al valor fijo.
        Assert.Equal(0, MercadoLibreCalculo.Stock(reglas, new MercadoLibreExcepcionDTO { SinStock = true }, true, 100m, 0));
    }

    [Fact]
    public void MercadoLibre_error_de_la_api_explicado_y_si_es_definitivo()
    {
        // An error code naming pictures is treated as definitive and turned into a user message
        // about photos.
        var foto = new MercadoLibreApiException(400, "item.pictures invalid", "item.pictures.missing");
        Assert.True(foto.Definitivo);
        Assert.Contains("foto", foto.ParaElUsuario);
        // 429 and 500 responses are not marked definitive, and a 401 sets SinPermiso.
        Assert.False(new MercadoLibreApiException(429, "too many", "x").Definitivo);
        Assert.False(new MercadoLibreApiException(500, "boom", "x").Definitivo);
        Assert.True(new MercadoLibreApiException(401, "no", "x").SinPermiso);
    }

    // ── Tiendanube ──
    [Theory]
    [InlineData(1234, 10, 1240)]
    [InlineData(1240, 10, 1240)]
    [InlineData(99.994, 0, 99.99)]
    public void Tiendanube_Redondear_hacia_arriba_al_multiplo(decimal valor, decimal multiplo, decimal esperado)
        => Assert.Equal(esperado, TiendanubeCalculo.Redondear(valor, multiplo));

    [Fact]
    public void Tiendanube_stock_de_una_ubicacion_descuenta_comprometido_reservado_y_resguardo()
    {
        // Arguments are quantity, comprometido, reservado and resguardo; the floor is taken before
        // the resguardo is subtracted.
        Assert.Equal(6, TiendanubeCalculo.Publica(10.7m, 2m, 1m, 1));   // floor(10.7-2-1)=7, menos 1
        Assert.Equal(0, TiendanubeCalculo.Publica(3m, 2m, 0m, 5));      // nunca negativo
        Assert.Equal(10, TiendanubeCalculo.Publica(10m, 0m, 0m, 0));
    }

    [Fact]
    public void Tiendanube_promocional_solo_si_la_oferta_baja_el_precio()
    {
        // The offer comes back only when it is strictly below the price. Equal or higher offers,
        // or a missing price or offer, give null.
        Assert.Equal(80m, TiendanubeCalculo.Promocional(100m, 80m));
        Assert.Null(TiendanubeCalculo.Promocional(100m, 100m));
        Assert.Null(TiendanubeCalculo.Promocional(100m, 120m));
        Assert.Null(TiendanubeCalculo.Promocional(null, 80m));
        Assert.Null(TiendanubeCalculo.Promocional(100m, null));
    }
}

/// <summary>
/// Lo que el publicador de Mercado Libre decide mandar de cada publicación vinculada: stock que cambió
/// (no a las de Full), precio solo con la regla de stock y precio, retenido si cambia más del tope o si
/// sube en una promoción, nada de las cerradas ni de los artículos que no se sincronizan, y un solo
/// precio (el mayor) para las publicaciones con variantes.
/// </summary>
public class MercadoLibreEnvioTests
{
    /// <summary>
    /// Armar is private, so it is looked up once by reflection and invoked on a publisher instance
    /// in each test.
    /// </summary>
    private static readonly MethodInfo Armar = typeof(MercadoLibrePublicador)
        .GetMethod("Armar", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Builds an active listing with the given stock and price. A logistica of "fulfillment" is
    /// what marks it as a Full listing in the tests below.
    /// </summary>
    private static MercadoLibreItemMapa Item(string id, int stock, decimal precio, string? logistica = null) =>
        new() { Id = id, Titulo = "Publicación " + id, Estado = "active", Stock = stock, Precio = precio, Logistica = logistica };

    // Una cuenta con las publicaciones dadas, cada una vinculada a un artículo por su código.
    private static List<Dictionary<string, object?>> Mandar(MercadoLibreReglasDTO reglas,
        Dictionary<string, MercadoLibrePublicable> publicables, params (MercadoLibreItemMapa Item, string Codart)[] items)
    {
        // Each item goes into the account map and is linked both ways: from the item to its codart
        // by table, and from the codart to one destination with no variant.
        var cuenta = new MercadoLibreMapaCuenta { Vendedor = 1, LeidaEl = DateTime.Now };
        var vinculos = new MercadoLibreVinculosCuenta();
        foreach (var (item, codart) in items)
        {
            cuenta.Items[item.Id] = item;
            vinculos.PorItem[item.Id] = (codart, MercadoLibreVinculo.PorTabla);
            vinculos.PorCodart[codart] = [new MercadoLibreDestinoPublicacion(item.Id, null)];
        }
        var publicador = new MercadoLibrePublicador(null!, null!, null!, null!, new MercadoLibreActividad(null!));
        // Arguments are a tag, the rules, the account, the links and the publishables, then null
        // and two false flags. Only each request's Cuerpo dictionary is kept, so assertions check
        // exactly what would be sent.
        var envios = (System.Collections.IEnumerable)Armar.Invoke(publicador,
            new object?[] { "test-envios", reglas, cuenta, vinculos, publicables, null, false, false })!;
        return envios.Cast<object>()
            .Select(e => (Dictionary<string, object?>)e.GetType().GetProperty("Cuerpo")!.GetValue(e)!).ToList();
    }

    [Fact]
    public void Stock_que_cambio_se_manda_salvo_en_Full_y_el_precio_solo_con_la_regla_de_precio()
    {
        // Each publishable is price, stock and a flag; the flag set to true is what keeps an
        // article from syncing in a later test.
        var publicables = new Dictionary<string, MercadoLibrePublicable>
        {
            ["A"] = new(120m, 7, false), ["B"] = new(120m, 7, false), ["C"] = new(120m, 5, false),
        };
        // Under Manda.Stock, MLA1 goes from 5 to 7 and is sent, MLA2 is Full so its stock is
        // skipped, and MLA3 already shows 5, so no request is built for it.
        var soloStock = Mandar(new MercadoLibreReglasDTO { Manda = MercadoLibreManda.Stock, TopeCambio = 30 }, publicables,
            (Item("MLA1", 5, 100m), "A"), (Item("MLA2", 5, 100m, "fulfillment"), "B"), (Item("MLA3", 5, 100m), "C"));
        var cuerpo = Assert.Single(soloStock);
        Assert.Equal(7, cuerpo["available_quantity"]);
        // Only stock is sent under this rule, so price is left out even though 120 differs from
        // 100.
        Assert.False(cuerpo.ContainsKey("price"));

        // Under SoloStockYPrecio the Full listing gets a price-only body. Going from 100 to 120 is
        // a 20 % change, inside the 30 % tope, and stock stays out because it is Full.
        var conPrecio = Mandar(new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio, TopeCambio = 30 }, publicables,
            (Item("MLA2", 5, 100m, "fulfillment"), "B"));
        Assert.Equal(new Dictionary<string, object?> { ["price"] = 120m }, Assert.Single(conPrecio));
    }

    [Fact]
    public void Un_precio_que_cambia_mas_del_tope_no_se_manda()
    {
        // Going from 100 to 130 is a 30 % change, above the 25 % tope, so the price is held back.
        // Stock is still 5, so no request is built at all.
        var envios = Mandar(new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio, TopeCambio = 25 },
            new() { ["A"] = new(130m, 5, false) }, (Item("MLA4", 5, 100m), "A"));
        Assert.Empty(envios);
    }

    [Fact]
    public void En_promocion_el_precio_baja_pero_no_sube()
    {
        var reglas = new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio, TopeCambio = 30 };
        // A PrecioOriginal above Precio is what marks the listing as being in a promotion.
        MercadoLibreItemMapa EnPromo(string id) { var i = Item(id, 5, 100m); i.PrecioOriginal = 110m; return i; }

        // During the promotion, a rise from 100 to 105 is withheld and gives no request, while a
        // drop to 95 is sent.
        Assert.Empty(Mandar(reglas, new() { ["A"] = new(105m, 5, false) }, (EnPromo("MLA5"), "A")));
        Assert.Equal(95m, Assert.Single(Mandar(reglas, new() { ["A"] = new(95m, 5, false) }, (EnPromo("MLA6"), "A")))["price"]);
    }

    [Fact]
    public void Nada_de_publicaciones_cerradas_ni_de_articulos_que_no_se_sincronizan()
    {
        var cerrada = Item("MLA7", 5, 100m);
        cerrada.Estado = "closed";
        // MLA7 is closed and MLA8's article carries the no-sync flag, so neither produces a
        // request even though both price and stock changed.
        var envios = Mandar(new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio, TopeCambio = 30 },
            new() { ["A"] = new(110m, 9, false), ["B"] = new(110m, 9, true) },
            (cerrada, "A"), (Item("MLA8", 5, 100m), "B"));
        Assert.Empty(envios);
    }

    [Fact]
    public void Con_variantes_va_el_stock_de_cada_una_y_el_mayor_precio_para_todas()
    {
        var item = Item("MLA9", 0, 100m);
        // The item's own stock is 0. Each variant is linked to its own codart through the
        // composite key from MercadoLibreVinculosCuenta.Clave.
        item.Variantes = [new() { Id = 1, Stock = 2 }, new() { Id = 2, Stock = 4 }];
        var cuenta = new MercadoLibreMapaCuenta { Vendedor = 1, LeidaEl = DateTime.Now };
        cuenta.Items[item.Id] = item;
        var vinculos = new MercadoLibreVinculosCuenta();
        vinculos.PorVariante[MercadoLibreVinculosCuenta.Clave(item.Id, 1)] = "V1";
        vinculos.PorVariante[MercadoLibreVinculosCuenta.Clave(item.Id, 2)] = "V2";
        vinculos.PorCodart["V1"] = [new MercadoLibreDestinoPublicacion(item.Id, 1)];
        vinculos.PorCodart["V2"] = [new MercadoLibreDestinoPublicacion(item.Id, 2)];
        // Variant 1 goes from 2 to 3 while variant 2 stays at 4, and their prices are 110 and 120.
        var publicables = new Dictionary<string, MercadoLibrePublicable> { ["V1"] = new(110m, 3, false), ["V2"] = new(120m, 4, false) };

        var envios = (System.Collections.IEnumerable)Armar.Invoke(
            new MercadoLibrePublicador(null!, null!, null!, null!, new MercadoLibreActividad(null!)),
            new object?[] { "test-envios", new MercadoLibreReglasDTO { Manda = MercadoLibreManda.SoloStockYPrecio, TopeCambio = 30 },
                cuenta, vinculos, publicables, null, false, false })!;
        var cuerpo = (Dictionary<string, object?>)envios.Cast<object>().Single().GetType().GetProperty("Cuerpo")!.GetValue(envios.Cast<object>().Single())!;
        // All variants go out in one body as a variations list. Only variant 1 carries
        // available_quantity because only its stock changed, and every variant gets 120, the
        // higher of the two prices.
        var variantes = (List<Dictionary<string, object?>>)cuerpo["variations"]!;
        Assert.Equal(3, variantes[0]["available_quantity"]);
        Assert.False(variantes[1].ContainsKey("available_quantity"));
        Assert.All(variantes, v => Assert.Equal(120m, v["price"]));
    }
}

/// <summary>
/// Lo que Mercado Libre publica de cada artículo, calculado sobre PostgreSQL (pg_ctlcluster 15 main start):
/// precio de lista con el recargo (propio del artículo, si no el de la regla), pasado a la moneda 1 y
/// redondeado; stock de los depósitos menos lo comprometido y el resguardo, la excepción de la marca y el
/// fijo de los que no controlan stock; y los artículos marcados para no sincronizar.
/// </summary>
public class MercadoLibreCalculoBaseTests : IClassFixture<MercadoLibreCalculoBaseTests.Base>
{
    /// <summary>
    /// xUnit builds this class fixture once for the test class, so the database is dropped, rebuilt
    /// and seeded a single time before the facts run.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_mlcalculo";
        /// <summary>
        /// Only the CREATE TABLE statements for these tables are run from the model's script; the
        /// rest of the schema is not created.
        /// </summary>
        private static readonly string[] Tablas = { "ARTICULOS", "ARTICULOS_MELI", "SUBRUBROS_ART", "MODELO", "COTIZACIONES" };

        public Base()
        {
            // Legacy timestamp behaviour lets Npgsql write the cotización's local DateTime without
            // requiring a UTC kind.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends other sessions on the test database so the drop succeeds even
                // if a previous run left connections open.
                using var drop = new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_mlcalculo WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_mlcalculo", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The model's full create script is split into statements. Braces are doubled before
            // running one because ExecuteSqlRaw treats its text as a format string.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Removes NOT NULL from every non-key column in the public schema, so the seed rows
            // below can set only the properties these tests need.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Subrubros point to rubros 5 and 6 and modelos to marcas 7 and 8. Article B uses
            // modelo 2, so its marca is 8, the one the rules publish without stock.
            db.Subrubros_Art.Add(new Subrubros_ArtModel { Numero = 1, Nombre = "SUB 1", Rubro = 5 });
            db.Subrubros_Art.Add(new Subrubros_ArtModel { Numero = 2, Nombre = "SUB 2", Rubro = 6 });
            db.Modelo.Add(new ModeloModel { Numero = 1, Nombre = "MOD 1", Marca = 7 });
            db.Modelo.Add(new ModeloModel { Numero = 2, Nombre = "MOD 2", Marca = 8 });
            db.Articulos.Add(new ArticulosModel { Codigo = "A", Descri = "A", Muestk = true, Subrub = 1, Modelo = 1, Moneda = 1 });
            db.Articulos.Add(new ArticulosModel { Codigo = "B", Descri = "B", Muestk = true, Subrub = 2, Modelo = 2, Moneda = 1 });
            // C has Muestk false, the article that does not control stock, and D is priced in
            // moneda 2.
            db.Articulos.Add(new ArticulosModel { Codigo = "C", Descri = "C", Muestk = false, Subrub = 1, Modelo = 1, Moneda = 1 });
            db.Articulos.Add(new ArticulosModel { Codigo = "D", Descri = "D", Muestk = true, Subrub = 1, Modelo = 1, Moneda = 2 });
            // A gets its own recargo of 20 % in place of the rule's 10 %, and C is marked
            // Sync_Stop.
            db.Articulos_Meli.Add(new Articulos_MeliModel { Codart = "A", Poruti = 20m });
            db.Articulos_Meli.Add(new Articulos_MeliModel { Codart = "C", Sync_Stop = true });
            // A single cotización of 900 from moneda 2 to moneda 1, dated a few days back, is what
            // converts D's price.
            db.Cotizaciones.Add(new CotizacionesModel { Moneda = 2, Respec = 1, Fecha = DateTime.Today.AddDays(-3), Tasa = 900m });
            db.SaveChanges();
            // After the rows are saved, every text column still null is filled with an empty
            // string.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = 'public'
                    AND data_type IN ('character varying', 'text', 'character') LOOP
                    EXECUTE format('UPDATE %I SET %I = '''' WHERE %I IS NULL', c.table_name, c.column_name, c.column_name);
                END LOOP; END $$;");
        }

        /// <summary>
        /// Each call opens a fresh context on the test database, so the fixture and each test
        /// constructor work on separate contexts.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// Results of one CalcularAsync call keyed by article code. xUnit makes a new instance per
    /// fact, so the calculation reruns for each fact on the same seeded data.
    /// </summary>
    private readonly Dictionary<string, MercadoLibrePublicable> calculados;

    public MercadoLibreCalculoBaseTests(Base _)
    {
        // Stock: A 17.6 físico y 2 comprometido, B 9, C y D nada; lista 1: A y B 1000 y 1234, D 10 (en moneda 2).
        var stock = ContabilidadAsientosTests.Doble<IStockService>.Con(new()
        {
            ["QueryStockFisicoDepositos"] = a => ((Contexto)a![0]!).Articulos.Where(x => x.Codigo == "A" || x.Codigo == "B")
                .Select(x => new StockPorArticuloDto { Codart = x.Codigo, Cantidad = x.Codigo == "A" ? 17.6m : 9m }),
        });
        var comprometido = ContabilidadAsientosTests.Doble<IStockReglasService>.Con(new()
        {
            ["QueryStockComprometidoDepositos"] = a => ((Contexto)a![0]!).Articulos.Where(x => x.Codigo == "A")
                .Select(x => new StockPorArticuloDto { Codart = x.Codigo, Cantidad = 2m }),
        });
        var precios = ContabilidadAsientosTests.Doble<IPreciosService>.Con(new()
        {
            ["ObtenerPreciosListaVigentesAsync"] = _ => Task.FromResult(new Dictionary<string, decimal> { ["A"] = 1000m, ["B"] = 1234m, ["D"] = 10m }),
        });
        // There is no StockSinControl here, so the fixed stock of 10 that C gets comes from the
        // rule's default value.
        var reglas = new MercadoLibreReglasDTO
        {
            Lista = 1, Recargo = 10m, Redondeo = 10m, Depositos = [1], Resguardo = 2,
            Excepciones = [new MercadoLibreExcepcionDTO { Tipo = "marca", Numero = 8, SinStock = true }],
        };
        using var db = Base.Nuevo();
        // The constructor cannot await, so it blocks on the task until the whole calculation is
        // done.
        calculados = new MercadoLibreCalculo(stock, comprometido, precios)
            .CalcularAsync(db, reglas, ["A", "B", "C", "D"], CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public void El_precio_es_el_de_lista_con_el_recargo_propio_o_el_de_la_regla_redondeado()
    {
        Assert.Equal(1200m, calculados["A"].Precio);   // 1000 + 20 % propio
        Assert.Equal(1360m, calculados["B"].Precio);   // 1234 + 10 % = 1357,4 → múltiplo de 10
        Assert.Null(calculados["C"].Precio);           // sin precio en la lista
    }

    [Fact]
    public void El_precio_en_otra_moneda_se_pasa_con_la_cotizacion()
        => Assert.Equal(9900m, calculados["D"].Precio); // 10 × 900 + 10 %

    [Fact]
    public void El_stock_es_lo_disponible_menos_el_resguardo_salvo_excepcion_o_sin_control()
    {
        Assert.Equal(13, calculados["A"].Stock);   // 17,6 − 2 comprometido → 15 − 2 de resguardo
        Assert.Equal(0, calculados["B"].Stock);    // la marca 8 va sin stock
        Assert.Equal(10, calculados["C"].Stock);   // no controla stock: el fijo de la regla
    }

    [Fact]
    public void Los_marcados_para_no_sincronizar_lo_dicen()
    {
        // C carries Sync_Stop in ARTICULOS_MELI. A also has a row there but without the flag, so
        // its row alone does not mark it.
        Assert.True(calculados["C"].SinSincronizar);
        Assert.False(calculados["A"].SinSincronizar);
    }
}
