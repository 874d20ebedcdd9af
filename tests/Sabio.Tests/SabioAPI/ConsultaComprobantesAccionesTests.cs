using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Desaplicar desde la consulta de comprobantes (ConsultaComprobantesAccionesService.DesaplicarAsync) sobre
// PostgreSQL: un cobro pierde todas sus aplicaciones; una factura no se puede desaplicar.
public class ConsultaComprobantesAccionesTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_consulta_acciones";
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    private static readonly string[] Tablas = ["MOVCONTABLES", "MOVNOCONTABLES", "CANCELATORIOS", "MOV_ARTICULOS", "COMPROBANTES",
        "V_COMPROBANTES_BASE", "DETAPLICACIONES"];

    private static async Task PrepararAsync()
    {
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_consulta_acciones WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_consulta_acciones", con).ExecuteNonQuery();
        }
        // The drop ends the pooled connections of the previous test in this class.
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
        db.Database.ExecuteSqlRaw(@"INSERT INTO ""COMPROBANTES"" (""CODIGO"", ""TIPO"") VALUES ('REC', 4), ('FAC', 1);
            INSERT INTO ""MOVCONTABLES"" (""ASIENT"", ""COMPRO"") VALUES (10, 'REC'), (20, 'FAC');
            INSERT INTO ""V_COMPROBANTES_BASE"" (""ASIENT"", ""COMPRO"", ""TABLA"") VALUES (10, 'REC', 'MOVCONTABLES'), (20, 'FAC', 'MOVCONTABLES');
            INSERT INTO ""DETAPLICACIONES"" (""ORIGEN"", ""DESTIN"", ""MONTO"") VALUES (10, 20, 50), (10, 21, 30), (30, 20, 10);");
    }

    private static ConsultaComprobantesAccionesService Servicio() => new(
        new Fabrica(),
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } },
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) }),
        ContabilidadAsientosTests.Doble<IComprobantesBorradoCascadaService>.Con(new()),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()),
        ContabilidadAsientosTests.Doble<IReportesConDbContextService>.Con(new()),
        ContabilidadAsientosTests.Doble<ICaeWslspAjusteService>.Con(new()),
        ContabilidadAsientosTests.Doble<ITrazabilidadComprobantesService>.Con(new()),
        ContabilidadAsientosTests.Doble<IArchivoTemporalService>.Con(new()));

    [Fact]
    public async Task Desaplicar_un_cobro_borra_todas_sus_aplicaciones_y_deja_las_de_otro_origen()
    {
        await PrepararAsync();

        var r = await Servicio().DesaplicarAsync(new ConsultaComprobanteAccionRequestDTO { Asient = 10, Tabla = "MOVCONTABLES" });

        Assert.True(r.Success, r.Mensaje);
        Assert.Equal(2, r.Cantidad);
        await using var leer = Nuevo();
        Assert.Equal([30], await leer.Detaplicaciones.Select(d => d.Origen).ToListAsync());
    }

    [Fact]
    public async Task Una_factura_no_se_desaplica_y_sus_aplicaciones_quedan()
    {
        await PrepararAsync();

        var r = await Servicio().DesaplicarAsync(new ConsultaComprobanteAccionRequestDTO { Asient = 20, Tabla = "MOVCONTABLES" });

        Assert.False(r.Success);
        Assert.Equal("Solo se pueden desaplicar comprobantes de cobro o pago.", r.Mensaje);
        await using var leer = Nuevo();
        Assert.Equal(3, await leer.Detaplicaciones.CountAsync());
    }
}
