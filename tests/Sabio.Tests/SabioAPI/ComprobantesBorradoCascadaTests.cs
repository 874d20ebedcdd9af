/*
 * Recreates a dedicated database, creates the tables in Tablas from the EF model and relaxes their
 * non-key NOT NULL columns. It seeds asientos 5 and 6 in four of those tables, and the others stay
 * empty. It then deletes asiento 5 through the service and reads every seeded table back with a
 * new context.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Borrado en cascada de un comprobante contable (ComprobantesBorradoCascadaService.EliminarAsync) sobre
// PostgreSQL: se van la cabecera y las filas que dependen de su asiento, no las de otro asiento.
public class ComprobantesBorradoCascadaTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_borrado_cascada";
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    /// <summary>
    /// Every listed table is created, even the ones the seed leaves empty.
    /// </summary>
    private static readonly string[] Tablas = ["MOVCONTABLES", "DETMOVCONTABLES", "MOV_CHEQUEPRO", "CHEQUESPRO", "CHEQUEPROPIETARIOS",
        "DETIMPUESTOS", "COMPRASCAB", "COMPRAFISI", "COMPRASMAT", "COMPRASMAT3", "PAGADOANT", "PAGOSRETENIG", "PAGOSRETENCIVA",
        "MOV_CHEQPROPIE", "PROSERIALES", "MOVAFECTACIONES", "DETMOVMONEDAS", "MOVCONTA_1_1", "IMPRONETOS", "ECCONS"];

    [Fact]
    public async Task Borrar_un_asiento_contable_se_lleva_sus_renglones_y_pagos_y_deja_los_de_otro_asiento()
    {
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_borrado_cascada WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_borrado_cascada", con).ExecuteNonQuery();
        }
        await using (var db = Nuevo())
        {
            foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim()))
                if (Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ")))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Asiento 5 has two renglones, one PAGADOANT row and the only IMPRONETOS row; asiento
            // 6 has one row in each table except IMPRONETOS.
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""MOVCONTABLES"" (""ASIENT"") VALUES (5), (6);
                INSERT INTO ""DETMOVCONTABLES"" (""ASIENT"", ""REGLON"") VALUES (5, 1), (5, 2), (6, 1);
                INSERT INTO ""PAGADOANT"" (""ASIENT"") VALUES (5), (6);
                INSERT INTO ""IMPRONETOS"" (""ASIENT"") VALUES (5);");
        }

        // The table name is passed in lower case; the test expects a null result when the deletion
        // succeeds.
        var resultado = await new ComprobantesBorradoCascadaService(new Fabrica()).EliminarAsync("demo", 5, "movcontables", "FAC", 1);

        Assert.Null(resultado);
        await using var leer = Nuevo();
        // Only asiento 6 remains in each seeded table.
        Assert.Equal([6], await leer.Movcontables.Select(m => m.Asient).ToListAsync());
        Assert.Equal([6], await leer.Detmovcontables.Select(d => d.Asient).ToListAsync());
        Assert.Equal([6], await leer.Pagadoant.Select(p => p.Asient).ToListAsync());
        // IMPRONETOS ends up empty because its only row belonged to asiento 5.
        Assert.Empty(await leer.Impronetos.ToListAsync());
    }
}
