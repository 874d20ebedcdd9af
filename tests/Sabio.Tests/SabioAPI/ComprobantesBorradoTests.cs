/*
 * Recreates a scratch PostgreSQL database holding only PARAMETROS and a stub of
 * controlar_comprobantes_x_nro_interno, then calls BorradoContableHelper.ControlarReferenciasAsync
 * before and after a $CONTROLA row exists. The stub answers only for asiento 7 and echoes its
 * second argument, so the results show both whether the helper calls it and what text it passes.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Borrado de un comprobante contable sobre PostgreSQL (pg_ctlcluster 15 main start): el control de
/// referencias corre el procedimiento de la base con la regla del parámetro $CONTROLA.
/// </summary>
public class ComprobantesBorradoTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    [Fact]
    public async Task Las_referencias_del_asiento_salen_del_procedimiento_y_sin_CONTROLA_no_se_controla()
    {
        // Connects to the postgres maintenance database, since a database cannot be dropped from a
        // session connected to it; WITH (FORCE) ends any leftover sessions first.
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_borrado WITH (FORCE); ", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_borrado", con).ExecuteNonQuery();
        }
        await using var db = new Contexto(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=sabio_test_borrado").Options);
        // Takes only the PARAMETROS statement from the model's full script, so no other table is
        // created; First throws if the script has no such statement.
        string tabla = db.Database.GenerateCreateScript().Split(";\n").Select(s => s.Trim()).First(s => s.StartsWith("CREATE TABLE \"PARAMETROS\" "));
        // Braces are doubled because ExecuteSqlRaw reads them as parameter placeholders.
        db.Database.ExecuteSqlRaw(tabla.Replace("{", "{{").Replace("}", "}}"));
        db.Database.ExecuteSqlRaw(@"CREATE FUNCTION controlar_comprobantes_x_nro_interno(asient_input int, tr_integridad text) RETURNS text AS $$
            SELECT CASE WHEN asient_input = 7 THEN 'FAC 0001-00000010 (' || tr_integridad || ')' END $$ LANGUAGE sql");

        // PARAMETROS is still empty, so with no $CONTROLA row the helper returns null even for
        // asiento 7, which the stub would answer.
        Assert.Null(await BorradoContableHelper.ControlarReferenciasAsync(db, 7));

        // Loosens every NOT NULL column except EMPRES and CODIGO so the insert below can set just
        // three columns.
        db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
            FOR c IN SELECT column_name FROM information_schema.columns WHERE table_name = 'PARAMETROS' AND is_nullable = 'NO' AND column_name NOT IN ('EMPRES', 'CODIGO') LOOP
                EXECUTE format('ALTER TABLE ""PARAMETROS"" ALTER COLUMN %I DROP NOT NULL', c.column_name);
            END LOOP; END $$;");
        db.Database.ExecuteSqlRaw("INSERT INTO \"PARAMETROS\" (\"EMPRES\", \"CODIGO\", \"MEMO1\") VALUES (1, '$CONTROLA', ' VENTAS ')");

        // MEMO1 holds ' VENTAS ' and the expected text ends in '(VENTAS)', so the helper trims the
        // rule before passing it; asiento 8 gets NULL from the stub and therefore null here.
        Assert.Equal("FAC 0001-00000010 (VENTAS)", await BorradoContableHelper.ControlarReferenciasAsync(db, 7));
        Assert.Null(await BorradoContableHelper.ControlarReferenciasAsync(db, 8));
    }
}
