using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Npgsql;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Sql;
using SabioAPI.Configuration;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// The assistant's read-only SQL (runs against the PostgreSQL that .ci/run starts: SABIO_PG_HOST,
/// user and password postgres) and the consumption caps read from Anthropic's admin API (a fake
/// handler stands in for the server).
/// </summary>
// These clear Npgsql's pools when they end: not run beside one another.
[Collection("Pools de Npgsql")]
public class AsistenteSqlYCuposTests
{
    private static string Host => Environment.GetEnvironmentVariable("SABIO_PG_HOST") ?? "127.0.0.1";

    private static string Cadena(string db) => $"Host={Host};Database={db};Username=postgres;Password=postgres";

    private static async Task EjecutarAsync(string db, string sql)
    {
        await using var cn = new NpgsqlConnection(Cadena(db));
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Sql_del_asistente_lee_con_tope_y_no_puede_escribir()
    {
        string db = "ro_" + Guid.NewGuid().ToString("N")[..8];
        await EjecutarAsync("postgres", $"CREATE DATABASE {db}");
        try
        {
            await EjecutarAsync(db, "CREATE TABLE comprobantes (codigo varchar(3)); INSERT INTO comprobantes VALUES ('FAA'), ('FAB'), ('RMA')");
            var empresas = new ConfiguracionEmpresasService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Settings:Empresas:ro:Motor"] = "Postgres",
                ["Settings:Empresas:ro:server"] = Host,
                ["Settings:Empresas:ro:database"] = db,
                ["Settings:Empresas:ro:user"] = "postgres",
                ["Settings:Empresas:ro:pass"] = "postgres",
            }).Build());
            var pool = new ConnectionPoolConfigurationService(Options.Create(new ConnectionPoolOptions { MaxPoolSize = 5, ConnectionTimeout = 15 }));
            IReadOnlySqlExecutor sql = new EmpresaReadOnlySqlExecutor(empresas, pool);
            var principal = new AgentPrincipal("ro", "ana", "0") { Alcance = AgentDataScope.Empresa };
            var limites = new SqlReadLimits(10, 2, 100_000);

            Assert.Equal("postgres", sql.MotorDe(principal));

            var lectura = await sql.ExecuteAsync(principal, "SELECT codigo FROM comprobantes ORDER BY codigo", limites, default);
            Assert.Null(lectura.EngineError);
            Assert.Equal(["codigo"], lectura.Columns);
            Assert.Equal(2, lectura.Rows.Count);          // MaxRows = 2 of 3
            Assert.True(lectura.Truncated);

            foreach (var escritura in new[] { "DELETE FROM comprobantes", "UPDATE comprobantes SET codigo = 'X'", "CREATE TABLE otra (x int)" })
                Assert.NotNull((await sql.ExecuteAsync(principal, escritura, limites, default)).EngineError);
            var todas = await sql.ExecuteAsync(principal, "SELECT count(*) FROM comprobantes", limites, default);
            Assert.Equal(3L, Convert.ToInt64(todas.Rows[0][0]));

            Assert.True((await sql.ProbeReadOnlyAsync(principal, default)).Rejected);

            // A company that is not configured is refused, never run against another base.
            var otra = await sql.ExecuteAsync(new AgentPrincipal("nadie", "ana", "0") { Alcance = AgentDataScope.Empresa }, "SELECT 1", limites, default);
            Assert.NotNull(otra.EngineError);
            Assert.False(EmpresaReadOnlySqlExecutor.TieneConexion(null));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await EjecutarAsync("postgres", $"DROP DATABASE IF EXISTS {db} WITH (FORCE)");
        }
    }

    [Theory]
    [InlineData("select * from comprobantes", ConsolaSqlIaReglas.RiesgoLectura)]
    [InlineData("with x as (select 1) select * from x; select 2", ConsolaSqlIaReglas.RiesgoLectura)]
    [InlineData("select 1; delete from comprobantes", ConsolaSqlIaReglas.RiesgoEscritura)]
    [InlineData("select 1; drop table comprobantes", ConsolaSqlIaReglas.RiesgoDdl)]
    [InlineData("/* drop table x */ select 'delete'", ConsolaSqlIaReglas.RiesgoLectura)]
    [InlineData("select '--' as guion; delete from comprobantes", ConsolaSqlIaReglas.RiesgoEscritura)]
    [InlineData("  ;  ", null)]
    public void Consola_ia_clasifica_el_riesgo_del_sql(string sql, string? riesgo)
        => Assert.Equal(riesgo, ConsolaSqlIaReglas.Clasificar(sql));

    // ---- consumption caps from the admin API ----

    private sealed class Anthropic : HttpMessageHandler
    {
        public readonly List<(string Metodo, string Ruta, string? Cuerpo)> Pedidos = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string ruta = request.RequestUri!.AbsolutePath;
            Pedidos.Add((request.Method.Method, ruta, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
            string hoy = DateTime.UtcNow.ToString("yyyy-MM-dd");
            string json = ruta switch
            {
                "/v1/organizations/workspaces" => """
                    {"data":[{"id":"w1","name":"Acme","display_color":"#f00","created_at":"2026-01-01T00:00:00Z","tags":{"alias":"acme"}},
                             {"id":"w2","name":"Otra","created_at":"2026-01-01T00:00:00Z","tags":{"alias":"otra"}}],"has_more":false}
                    """,
                "/v1/organizations/api_keys" => """{"data":[],"has_more":false}""",
                "/v1/organizations/spend_limits" when request.Method == HttpMethod.Get => """
                    {"data":[{"id":"spl_1","amount":"30000","period":"monthly","scope":{"type":"workspace","workspace_id":"w1"}}],"has_more":false}
                    """,
                "/v1/organizations/spend_limits" => """{"id":"spl_2","amount":"5000","period":"monthly","scope":{"type":"workspace","workspace_id":"w2"}}""",
                "/v1/organizations/cost_report" => $$"""
                    {"data":[{"starting_at":"{{hoy}}T00:00:00Z","results":[{"amount":"1250","workspace_id":"w1"}]}],"has_more":false}
                    """,
                _ => "{}",
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    private sealed class Fabrica(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, false) { BaseAddress = new Uri("https://api.anthropic.com/") };
    }

    private static (ConsumoClientesService Svc, Anthropic Api) Panel(string? clave, string? cupoPorDefecto = null)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:SabioIA:ConsumoAnthropic:AdminApiKey"] = clave,
            ["Settings:SabioIA:CupoMensualUsd"] = cupoPorDefecto,
        }).Build();
        var api = new Anthropic();
        var svc = new ConsumoClientesService(new AnthropicAdminApi(new Fabrica(api), config), config,
            new ConfiguracionEmpresasService(config), new ConsumoIaMensual(Path.Combine(Path.GetTempPath(), "consumo-" + Guid.NewGuid().ToString("N"))));
        return (svc, api);
    }

    [Fact]
    public async Task El_tope_del_panel_es_el_limite_mensual_del_espacio_de_la_empresa_con_su_gasto()
    {
        var (svc, api) = Panel("sk-ant-admin-x");
        Assert.Null(svc.TopeDe("acme"));                  // nothing read yet
        await svc.RefrescarTopesAsync(default);

        var tope = svc.TopeDe(" ACME ");
        Assert.NotNull(tope);
        Assert.Equal(300m, tope!.Tope);                   // 30000 cents
        Assert.Equal(12.50m, tope.Costo);                 // this month's cost
        Assert.Null(svc.TopeDe("otra"));                  // its space has no limit: no cap from the panel
        Assert.All(api.Pedidos, p => Assert.Equal("GET", p.Metodo));
    }

    [Fact]
    public async Task Cupo_por_defecto_solo_a_los_espacios_sin_limite()
    {
        var (svc, api) = Panel("sk-ant-admin-x", cupoPorDefecto: "50");
        await svc.CuposPorDefectoAsync(default);

        var puesto = Assert.Single(api.Pedidos, p => p.Metodo == "POST");
        var cuerpo = JsonNode.Parse(puesto.Cuerpo!)!;
        Assert.Equal("5000", cuerpo["amount"]!.GetValue<string>());
        Assert.Equal("w2", cuerpo["scope"]!["workspace_id"]!.GetValue<string>());
        Assert.Equal("monthly", cuerpo["period"]!.GetValue<string>());
    }

    [Fact]
    public async Task Sin_admin_key_no_hay_panel_ni_llamadas()
    {
        var (svc, api) = Panel(null, cupoPorDefecto: "50");
        var r = await svc.ResumenAsync(PeriodoConsumo.MesEnCurso(), default);
        Assert.False(r.Success);
        Assert.Equal(503, r.Error!.StatusCode);
        await svc.RefrescarTopesAsync(default);
        await svc.CuposPorDefectoAsync(default);
        Assert.Empty(api.Pedidos);
        Assert.Null(svc.TopeDe("acme"));
    }
}
