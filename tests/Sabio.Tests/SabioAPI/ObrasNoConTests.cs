/*
 * Builds a database holding only OBRAS, with NOT NULL dropped from every column but NUMINT, and
 * one work, 10, that belongs to account 7. The same request, account 8 choosing work 10, goes
 * through ControlarAlGrabarAsync twice. With a config that only asks for a work, the mismatch must
 * give an error. With ObraSinCuenta also set, it must pass.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Control de obra al grabar un comprobante no contable (ObrasNoConService.ControlarAlGrabarAsync) sobre
// PostgreSQL: la obra tiene que ser de la cuenta, salvo que el comprobante admita obras sin cuenta.
public class ObrasNoConTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_obras_nocon";
    /// <summary>
    /// A new context on each call; every alias given to the factory maps to this same test
    /// database.
    /// </summary>
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    [Fact]
    public async Task La_obra_de_otra_cuenta_se_rechaza_salvo_en_comprobantes_con_obras_sin_cuenta()
    {
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_obras_nocon WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_obras_nocon", con).ExecuteNonQuery();
        }
        await using (var db = Nuevo())
        {
            // Takes only the OBRAS CREATE TABLE statement from the model script; braces are
            // doubled because ExecuteSqlRaw parses the text as a format string.
            string tabla = db.Database.GenerateCreateScript().Split(";\n").Select(s => s.Trim()).First(s => s.StartsWith("CREATE TABLE \"OBRAS\" "));
            db.Database.ExecuteSqlRaw(tabla.Replace("{", "{{").Replace("}", "}}"));
            // NUMINT is kept NOT NULL as the key; the insert below fills only NUMINT and CUENTA.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT column_name FROM information_schema.columns WHERE table_name = 'OBRAS' AND is_nullable = 'NO' AND column_name <> 'NUMINT' LOOP
                    EXECUTE format('ALTER TABLE ""OBRAS"" ALTER COLUMN %I DROP NOT NULL', c.column_name);
                END LOOP; END $$;");
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""OBRAS"" (""NUMINT"", ""CUENTA"") VALUES (10, 7)");
        }
        // Only the factory is supplied and the other dependencies are null, so the test relies on
        // this check not using them.
        var servicio = new ObrasNoConService(new Fabrica(), null!, null!, null!);
        GrabarNoConRequest Pedido() => new() { CodigoComprobante = "REM", Cabecera = new GrabarNoConCabeceraDTO { Ctacte = 8, Obra = 10 } };

        var conCuenta = await servicio.ControlarAlGrabarAsync("demo", new ComprobanteConfigDTO { PideObra = true }, Pedido(), []);
        var sinCuenta = await servicio.ControlarAlGrabarAsync("demo", new ComprobanteConfigDTO { PideObra = true, ObraSinCuenta = true }, Pedido(), []);

        Assert.StartsWith("La obra elegida no es de esta cuenta", conCuenta.Error);
        Assert.Null(sinCuenta.Error);
    }
}
