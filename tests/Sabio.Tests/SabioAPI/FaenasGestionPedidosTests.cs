/*
 * Integration tests of order and outlet validation in FaenasGestionPedidosService, run on a
 * disposable PostgreSQL database that holds only a closed week and a supplier account. Every
 * service built by Servicio carries alias and user claims and can take extra claims, such as
 * EsRoot. It reads through a factory that always opens a new context on the test database. Both
 * tests expect a failed response and check the reason given in its error detail.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Order management per outlet on PostgreSQL (FaenasGestionPedidosService): the checks that run on the company
// database before the FAE_* order catalogue is opened. An order dated any day of a closed week is refused, and only a client account can be an
// outlet.
public class FaenasGestionPedidosTests : IClassFixture<FaenasGestionPedidosTests.Base>
{
    /// <summary>
    /// Built once for the class with the same schema and seeding steps as the other slaughter
    /// fixtures.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_faenas_gestion";
        /// <summary>
        /// Only weeks and accounts are created. Account 10, used by the order test, has no row at
        /// all.
        /// </summary>
        private static readonly string[] Tablas = { "FAE_SEMANAS", "CUENTAS" };

        public Base()
        {
            // Lets Npgsql write the local, non-UTC DateTime values used in the seed rows.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_faenas_gestion WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_faenas_gestion", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Keeps only the CREATE TABLE statements for these two tables. Braces are doubled
                // for ExecuteSqlRaw's format handling.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Removes NOT NULL from non-key columns so the seed rows can omit unrelated required
            // fields.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");

            // Week 5 (Monday 2 to Sunday 8 March) is closed; account 30 is a supplier.
            db.Fae_Semanas.Add(new Fae_SemanasModel { Numero = 5, Anio = 2026, Semana = 10, Fecdes = new DateTime(2026, 3, 2), Fechas = new DateTime(2026, 3, 8), Estado = "C", Feccar = new DateTime(2026, 3, 1) });
            db.Cuentas.Add(new CuentasModel { Numint = 30, Nombre = "Proveedor", Tipo = 2 });
            db.SaveChanges();
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias and always returns a fresh context on the test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// Extra claims are spread in after Alias and UserId, so the same user 7 can be turned into a
    /// root user.
    /// </summary>
    private static FaenasGestionPedidosService Servicio(params Claim[] extra) => new(new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA"), new Claim("UserId", "7"), .. extra], "test")) }
    }, new Fabrica(), ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()));

    [Fact]
    public async Task Un_pedido_fechado_en_cualquier_dia_de_una_semana_cerrada_se_rechaza()
    {
        // The order date falls mid-week at 15:30, strictly between the week's Fecdes and Fechas,
        // so a refusal that only matched the start date or the exact timestamp would not catch it.
        var r = await Servicio().GuardarPedidoAsync(new PedidoGuardarRequestDTO { Semana = new DateTime(2026, 3, 4, 15, 30, 0), Cuenta = 10 });

        Assert.False(r.Success);
        // The reason text must mention the closed state.
        Assert.Contains("cerrada", r.Error!.Detail);
    }

    [Fact]
    public async Task Solo_un_administrador_da_de_alta_una_boca_y_tiene_que_ser_un_cliente()
    {
        // Without the EsRoot claim, the request fails for lacking administrator rights.
        var gestor = await Servicio().GuardarBocaAsync(new PedidoBocaGuardarRequestDTO { Cuenta = 30 });
        // With EsRoot set to true, the same request gets past the role check and fails on the
        // account's type, since account 30 is Tipo 2.
        var admin = await Servicio(new Claim("EsRoot", "true")).GuardarBocaAsync(new PedidoBocaGuardarRequestDTO { Cuenta = 30 });

        Assert.False(gestor.Success);
        Assert.Contains("administrador", gestor.Error!.Detail);
        Assert.False(admin.Success);
        Assert.Contains("tipo cliente", admin.Error!.Detail);
    }
}
