/*
 * Recreates an empty PostgreSQL database that holds only the PARAMETROS and EMPRESAS tables, then
 * drives a mail connection from start to finish. A signed state marked as a mail request goes
 * through the videocall service's return handler. The pending connection it yields is confirmed,
 * and the mail service must then list exactly one connected Google account. A fake handler answers
 * every Google request, so no network is used. One claims accessor feeds both services, so the
 * confirming user is the one signed into the state.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Mail;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>Una cuenta de Gmail conectada (vuelta de Google y confirmación) queda guardada con sus tokens y como de Google.</summary>
public class AgendaMailConexionTests
{
    /// <summary>
    /// Every context built by the factory points at this database, and the test drops and recreates
    /// it with FORCE. It must therefore name a database used by nothing else.
    /// </summary>
    private const string Cadena = "Host=127.0.0.1;Username=postgres;Password=postgres;Database=sabio_test_mail_conexion";

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored, so every tenant maps to the same test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    // Google: el canje del código da tokens con refresh_token, el perfil dice la casilla y userinfo el nombre.
    private sealed class Google : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Passing false for disposeHandler keeps this handler alive when a client is disposed, so
        /// one instance can serve any number of clients.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);
        /// <summary>
        /// Every request gets status 200 whatever its method, path or body, so the test exercises
        /// only what the services do with these payloads.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(r.RequestUri!.Host switch
            {
                "oauth2.googleapis.com" => "{\"access_token\":\"acceso\",\"refresh_token\":\"renovar\",\"expires_in\":3600}",
                "openidconnect.googleapis.com" => "{\"name\":\"Ana\"}",
                _ => "{\"emailAddress\":\"ana@gmail.com\"}"
            }, Encoding.UTF8, "application/json")
        });
    }

    [Fact]
    public async Task Una_cuenta_de_Gmail_confirmada_queda_conectada_y_de_Google()
    {
        // Connects to the maintenance database postgres because PostgreSQL cannot drop the
        // database a session is connected to.
        using (var con = new NpgsqlConnection(Cadena.Replace("sabio_test_mail_conexion", "postgres")))
        {
            con.Open();
            // WITH (FORCE) ends sessions left over from an earlier run, which would otherwise
            // block the drop.
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_mail_conexion WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_mail_conexion", con).ExecuteNonQuery();
        }
        // Of the full script EF Core generates, only the CREATE TABLE statements for these two
        // tables run. Splitting on a semicolon followed by a newline relies on each statement
        // ending that way.
        using (var db = new Fabrica().CreateDbContext("demo"))
            foreach (var tabla in db.Database.GenerateCreateScript().Split(";\n").Select(s => s.Trim())
                .Where(s => s.StartsWith("CREATE TABLE \"PARAMETROS\" ") || s.StartsWith("CREATE TABLE \"EMPRESAS\" ")))
                db.Database.ExecuteSqlRaw(tabla);
        // The services below share this one helper, so the state it signs is checked with the same
        // configured key.
        var oauth = new AgendaOAuth(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:Llave"] = "llave-de-prueba-mail",
            ["Settings:Agenda:Videollamadas:Google:ClientId"] = "id-gmail",
            ["Settings:Agenda:Videollamadas:Google:ClientSecret"] = "secreto",
        }).Build(), new Google());
        var sesion = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("UserId", "7")], "test")) }
        };
        var mail = new AgendaMailService(new Fabrica(), sesion, new Google(), oauth, null!, null!);
        var servicio = new AgendaVideollamadasService(null!, sesion, null!, oauth, mail);
        // The state carries the mail marker, the tenant alias, user 7 (matching the UserId claim),
        // the g flag and an expiry in ticks one request lifetime from now.
        string state = oauth.Firmar(new JsonObject
        {
            ["m"] = AgendaConexionPendiente.TipoMail, ["a"] = "demo", ["u"] = 7, ["g"] = true, ["e"] = (DateTime.UtcNow + AgendaOAuth.VidaDelPedido).Ticks
        });

        // The code stands in for what Google returns; the fake handler exchanges any code for the
        // same tokens.
        var vuelta = await servicio.VolverAsync("meet", "codigo-1", state, null!, "https://api.empresa.com.ar");
        // Confirmation runs as user 7 from the accessor, the same user signed into the state.
        Assert.True((await servicio.ConfirmarConexionAsync(vuelta.Conexion!)).Success);

        // Assert.Single fails on zero entries or on duplicates, so a second stored row for the
        // same mailbox would break the test.
        var cuenta = Assert.Single((await mail.CuentasAsync()).Cuentas);
        Assert.Equal(("ana@gmail.com", "google", true), (cuenta.Direccion, cuenta.Proveedor, cuenta.Conectada));
    }
}
