/*
 * Checks supplier price-list import and sales perceptions against a PostgreSQL database. The Base
 * fixture creates the model's tables, relaxes their non-key columns, seeds a small catalogue, a
 * perception tax and a customer, and also acts as the context factory handed to the services.
 * Libro builds an Excel workbook in memory. The list tests read it with ImportacionesListaService,
 * and the perception test runs PercepcionesService on requests with different net amounts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using OfficeOpenXml;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.RalbeTia;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Supplier price lists (ImportacionesListaService): a sheet is read as a list only where a title row
// names a code column and a price column, and a proposal is refused before anything is read when the
// factor would wipe out or blow up every price; the codes of the list are crossed with the catalogue
// and each row says whether its price changes, stays or names an article that is not loaded.
public class DomainTests : IClassFixture<DomainTests.Base>
{
    /// <summary>
    /// Also implements ISabioDbContextFactory, so the shared fixture itself is passed to the
    /// services.
    /// </summary>
    public sealed class Base : ISabioDbContextFactory
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_domain_listas";

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // Registers the code-page encodings so Encoding.GetEncoding can return them in this
            // process.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_domain_listas WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_domain_listas", con).ExecuteNonQuery();
            }
            using var db = CreateDbContext("");
            // Only the CREATE TABLE statements from the generated script are run; other statements
            // are skipped, so the seed rows need not satisfy cross-table rules.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE"))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every column outside a key, so seed rows only need the fields
            // the tests use.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Rubros_Art.Add(new Rubros_ArtModel { Numero = 1, Nombre = "FERRETERIA" });
            db.Subrubros_Art.Add(new Subrubros_ArtModel { Numero = 10, Nombre = "TORNILLOS", Rubro = 1 });
            // Each internal code is "TOR0" followed by the supplier code. AB-100 lists at 100 and
            // AB-200 at 40.
            db.Articulos.Add(new ArticulosModel { Codigo = "TOR0AB-100", Codabr = "AB-100", Descri = "Tornillo 6mm", Subrub = 10, Cosrep = 50, Prelis = 100 });
            db.Articulos.Add(new ArticulosModel { Codigo = "TOR0AB-200", Codabr = "AB-200", Descri = "Tornillo 8mm", Subrub = 10, Cosrep = 20, Prelis = 40 });
            // The IVA perception: rate 3, minimum 50, applied to lines with an IVA rate of 21.
            db.Impuestos.Add(new ImpuestosModel { Numero = 1, Nombre = "PERC IVA", Descri = "Percepción IVA", Tipo = 1, Tipcom = 1, Activo = true,
                Ptodos = true, Alicuo = 3, Minimo = 50, Iva = 21, Cuenta = "211010100001" });
            db.Localidades.Add(new LocalidadesModel { Numero = 1, Nombre = "CENTRO", Provin = 1 });
            // Customer 100, whom the perception request names.
            db.Cuentas.Add(new CuentasModel { Numint = 100, Tipo = 1, Nombre = "CLIENTE", Regiva = 1, Locali = 1 });
            db.SaveChanges();
        }

        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private readonly Base _base;

    public DomainTests(Base b) => _base = b;

    /// <summary>
    /// All dependencies are null; this is for calls that touch neither the database nor the stores.
    /// </summary>
    private static ImportacionesListaService Servicio() => new(null!, null!, null!, null!, null!, null!, null!, null!);

    /// <summary>
    /// Writes each sheet's rows starting at cell 1,1. EPPlus will not create a package until a
    /// license context is set.
    /// </summary>
    private static byte[] Libro(params (string Hoja, object[][] Filas)[] hojas)
    {
        ExcelPackage.LicenseContext = LicenseContext.NonCommercial;
        using var paquete = new ExcelPackage();
        foreach (var (nombre, filas) in hojas)
        {
            var ws = paquete.Workbook.Worksheets.Add(nombre);
            for (int r = 0; r < filas.Length; r++)
                for (int c = 0; c < filas[r].Length; c++)
                    ws.Cells[r + 1, c + 1].Value = filas[r][c];
        }
        return paquete.GetAsByteArray();
    }

    [Fact]
    public void ListaPrecios_lee_codigo_y_precio_bajo_sus_titulos()
    {
        // The title row names the code and price columns above two data rows.
        var bytes = Libro(("Lista", new[]
        {
            new object[] { "Código", "Descripción", "Precio" },
            new object[] { "AB-100", "Tornillo", 150.5m },
            new object[] { "AB-200", "Tuerca", 80m },
        }));

        string texto = Servicio().Resumir(bytes, "lista.xlsx");

        // The title row is not counted among the 2 rows. The code and price columns are named by
        // their normalized titles.
        Assert.Contains("tabla, 2 filas, código en CODIGO, precio en PRECIO", texto);
        // The price 150.5 is written with a decimal comma.
        Assert.Contains("AB-100 → 150,5", texto);
        Assert.Contains("AB-200 → 80", texto);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1001)]
    public async Task ListaPrecios_factor_fuera_de_rango_no_propone(int factor)
    {
        // Factor 0 and factor 1001 must both be refused.
        var pedido = new ListaPreciosPedido { CampoDestino = "PRELIS", Factor = factor };

        var (texto, id, propuesta) = await Servicio().ProponerAsync(
            Libro(("Lista", new[] { new object[] { "Código", "Precio" }, new object[] { "A1", 10m } })),
            "lista.xlsx", pedido, "demo", "ana", "", CancellationToken.None);

        Assert.StartsWith("El factor tiene que ser mayor que cero", texto);
        Assert.Null(id);
        Assert.Null(propuesta);
    }

    [Fact]
    public async Task ListaPrecios_cruza_los_codigos_y_marca_cambia_igual_y_no_esta()
    {
        var cache = new MemoryCache(new MemoryCacheOptions());
        // One MemoryCache backs both the proposal store and the Excel store.
        var servicio = new ImportacionesListaService(_base, new RalbeTiaPropuestaStore(cache), null!, null!,
            new ImportacionesExcelStore(cache, null!), null!, null!, null!);
        // AB-100 goes from 100 to 120, AB-200 stays at 40, and the six ZZ codes are not in the
        // catalogue.
        var bytes = Libro(("Lista", new[]
        {
            new object[] { "Código", "Precio" },
            new object[] { "AB-100", 120m },
            new object[] { "AB-200", 40m },
            new object[] { "ZZ-999", 10m },
            new object[] { "ZZ-901", 11m },
            new object[] { "ZZ-902", 12m },
            new object[] { "ZZ-903", 13m },
            new object[] { "ZZ-904", 14m },
            new object[] { "ZZ-905", 15m },
        }));

        var (texto, id, propuesta) = await servicio.ProponerAsync(bytes, "lista.xlsx",
            new ListaPreciosPedido { CampoDestino = "PRELIS", Rubro = "1" }, "demo", "ana", "", CancellationToken.None);

        Assert.True(propuesta != null, texto);
        Assert.NotNull(id);
        // Rows are keyed by supplier code, so each code is looked up directly.
        var filas = propuesta!.Filas.ToDictionary(f => f.CodigoProveedor);
        Assert.Equal(ListaPreciosFilaDTO.Cambia, filas["AB-100"].Estado);
        Assert.Equal("TOR0AB-100", filas["AB-100"].CodigoInterno);
        Assert.Equal(100m, filas["AB-100"].Antes);
        Assert.Equal(120m, filas["AB-100"].Despues);
        Assert.Equal(ListaPreciosFilaDTO.Igual, filas["AB-200"].Estado);
        Assert.Equal(ListaPreciosFilaDTO.NoEsta, filas["ZZ-999"].Estado);
        // The new article takes the code prefix its subrubro's articles carry.
        Assert.Equal("TOR0ZZ-999", filas["ZZ-999"].CodigoNuevo);
    }

    // Sales perceptions (PercepcionesService): the IVA perception is its rate on the base of the lines
    // with its IVA rate, and it is dropped, rate and all, when the amount does not reach the minimum.
    [Fact]
    public async Task Percepcion_IVA_es_la_alicuota_sobre_la_base_y_se_anula_bajo_el_minimo()
    {
        // The database is reached through the fixture, acting as the factory.
        var servicio = new PercepcionesService(null!, _base, null!);
        var config = new global::QuataTia.DTOs.Configuration.ComprobanteConfigDTO { Codigo = "FA", Tipo = 1, CalculaPercepIVA = true };
        // MontoNeto is per unit: the first line is 10 units at the given net with IVA 21, and the
        // second is one unit of 500 with IVA 10.5.
        global::QuataTia.DTOs.ComprobantesCon.CalcularPercepcionesRequest Pedido(decimal neto) => new()
        {
            Cuenta = 100, Fecha = DateTime.Today,
            Lineas = { new() { CodArt = "A1", Cantidad = 10, MontoNeto = neto, Iva = 21 }, new() { CodArt = "A2", Cantidad = 1, MontoNeto = 500, Iva = 10.5m } },
        };

        using (var db = _base.CreateDbContext(""))
        {
            // Net 200 × 10 units gives a base of 2000 (the 10.5 line is left out), and 3% of 2000
            // is 60, above the minimum of 50.
            var r = await servicio.CalcularAsync(db, Pedido(200), config);
            Assert.Equal(60m, r.RetIva);
            Assert.Equal(2000m, r.DedNog);
            Assert.Equal(3m, r.DedPer);
            var linea = Assert.Single(r.Detalle);
            Assert.Equal(60m, linea.Monto);
        }
        using (var db = _base.CreateDbContext(""))
        {
            // Net 100 gives a base of 1000, and 3% of that is 30, under 50, so the amount and its
            // detail line are dropped.
            var r = await servicio.CalcularAsync(db, Pedido(100), config);
            Assert.Equal(0m, r.RetIva);
            Assert.Empty(r.Detalle);
        }
    }
}
