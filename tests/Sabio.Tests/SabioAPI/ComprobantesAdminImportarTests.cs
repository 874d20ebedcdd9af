/*
 * Each test calls PrepararAsync to recreate its own database, build only the comprobante tables
 * from the EF model, relax non-key NOT NULL columns and seed local talonario 7, named FACTURAS A.
 * Servicio wires ComprobantesAdminService to a factory that opens a new context per call and to a
 * permission check that always answers true. Tests then reopen the database with Nuevo to read
 * what ImportarAsync wrote.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Importar un paquete de comprobante (ComprobantesAdminService.ImportarAsync) sobre PostgreSQL: alta con
// sus autoasientos y talonarios vinculados por nombre; un código existente no se pisa sin sobrescribir.
public class ComprobantesAdminImportarTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_compro_importar";
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    /// <summary>
    /// Only these tables are created from the model script; a leading-name match with a trailing
    /// space picks their statements.
    /// </summary>
    private static readonly string[] Tablas = ["COMPROBANTES", "COMPROXTAL", "TALONARIOS", "AUTOASIENTO", "COMPROXUNIDN", "REFERENCIASBORRADAS"];

    private static async Task PrepararAsync()
    {
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_compro_importar WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_compro_importar", con).ExecuteNonQuery();
        }
        // Pooled connections to the dropped database were ended by FORCE; clearing the pools keeps
        // the next open from taking one of them.
        Npgsql.NpgsqlConnection.ClearAllPools();
        await using var db = Nuevo();
        foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim()))
            if (Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ")))
                db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
        db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
            FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
            END LOOP; END $$;");
        db.Database.ExecuteSqlRaw(@"INSERT INTO ""TALONARIOS"" (""NUMERO"", ""NOMBRE"") VALUES (7, 'FACTURAS A');");
    }

    private static ComprobantesAdminService Servicio() => new(
        new Fabrica(),
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } },
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) }),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
        ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()));

    /// <summary>
    /// Talonario 40 shares its name with local talonario 7, while 41 has no local match. The single
    /// autoasiento line is marked Debe.
    /// </summary>
    private static ComprobanteExportDTO Paquete() => new()
    {
        Cabecera = new ComprobanteTipoDTO { Codigo = "FAC", Descri = "Factura", Tabla = "MOVCONTABLES", Libiva = 1, Detall = 1, Aplica = 1, Forpag = 1, Tipnum = 2, Letra = "A" },
        Autoasientos = [new AutoasientoSaveDTO { Unineg = 0, Items = [new AutoasientoLineDTO { Codimp = 3, Tipo = "D", Cuenta = "1.1", Debe = true }] }],
        Talonarios = [new ComprobanteExportTalonarioDTO { Numero = 40, Nombre = "FACTURAS A", Letra = "A", Formatofiscal = "N" },
                      new ComprobanteExportTalonarioDTO { Numero = 41, Nombre = "NO EXISTE", Letra = "B", Formatofiscal = "N" }]
    };

    [Fact]
    public async Task Importar_DaDeAltaConAutoasientosYTalonarioLocalPorNombre()
    {
        await PrepararAsync();
        // The code is given as " nue" and is stored as NUE, so it is trimmed and upper-cased.
        var r = await Servicio().ImportarAsync(Paquete(), " nue", false);
        Assert.True(r.Success, r.Error?.Detail);
        await using var db = Nuevo();
        Assert.Equal("Factura", (await db.Comprobantes.SingleAsync(c => c.Codigo == "NUE")).Descri);
        // Only one link is written, and it points to local talonario 7, found by name, not to the
        // package's number 40; the unmatched talonario adds no link.
        var vinculo = Assert.Single(await db.Comproxtal.Where(x => x.Compro == "NUE").ToListAsync());
        Assert.Equal((short)7, vinculo.Talona);
        // Debe true is stored as the string "1".
        Assert.Equal("1", (await db.Autoasiento.SingleAsync(a => a.Compro == "NUE")).Debe);
    }

    [Fact]
    public async Task Importar_CodigoExistenteSinSobrescribir_NoLoPisa()
    {
        await PrepararAsync();
        Assert.True((await Servicio().ImportarAsync(Paquete(), "EXI", false)).Success);
        var otro = Paquete();
        otro.Cabecera.Descri = "Otra";
        // A second import with the same code and false is refused, flagged YaExiste, and the first
        // description stays.
        var r = await Servicio().ImportarAsync(otro, "EXI", false);
        Assert.False(r.Success);
        Assert.True(r.YaExiste);
        await using var db = Nuevo();
        Assert.Equal("Factura", (await db.Comprobantes.SingleAsync(c => c.Codigo == "EXI")).Descri);
    }
}
