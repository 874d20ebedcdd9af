/*
 * Two tests on the mail path. The first builds SabioAgendaMailer with a configuration double whose
 * SMTPSERVER parameter carries the sender address in Memo2. It checks that any failed send fails
 * for a reason other than a missing sender. The second wires AgendaOAuth, AgendaMailService and
 * AgendaVideollamadasService to one recording HTTP handler that always answers 400 invalid_grant.
 * It signs a state for a pending mail connection and checks that VolverAsync posts the code to the
 * Microsoft login endpoint and reports the rejection. Doble is an alias of
 * ContabilidadAsientosTests, so Doble.Doble<T> is that class's nested double.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Mail;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;
using Doble = Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>El correo de la empresa llega al envío con su remitente, y la vuelta de Microsoft de un buzón llega al canje del código.</summary>
public class CorreoEmpresaYVueltaMailTests
{
    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Every alias gets a context on the same sabio_test_mail database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql("Host=127.0.0.1;Database=sabio_test_mail").Options);
    }

    [Fact]
    public async Task El_mail_de_la_empresa_pasa_el_remitente_de_SMTPSERVER_al_envio()
    {
        // Only GetParametrosAsync is set up; it returns the SMTPSERVER parameter keyed by its
        // code, with the address in Memo2.
        var config = Doble.Doble<ISistemaConfigService>.Con(new()
        {
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>
            {
                ["SMTPSERVER"] = new() { Codigo = "SMTPSERVER", Descri = "Fábrica", Memo2 = "ventas@fabrica.com.ar" },
            }),
        });
        // The remaining constructor dependencies are a null and an empty configuration.
        var mailer = new SabioAgendaMailer(config, new Fabrica(), null!, new ConfigurationBuilder().Build());

        // The relay is an outside server (FuncionesComunes.FenriTecUrl): the send fails there, after the sender check.
        string motivo = await mailer.EnviarAsync("demo", "cliente@fabrica.com.ar", "", "Recordatorio", "<p>Hola</p>", CancellationToken.None);

        // A non-null reason means the send failed.
        Assert.NotNull(motivo);
        // The assertion only rules out the missing-sender message, so any other failure reason
        // passes.
        Assert.DoesNotContain("falta la direccion del remitente", motivo);
    }

    /// <summary>
    /// Both the handler and the client factory. Each client wraps this instance with disposeHandler
    /// false, so disposing a client leaves the shared handler and its list usable.
    /// </summary>
    private sealed class Canje(List<string> pedidos) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this, false);
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Records the request URI and body separated by a space, so one entry can be checked
            // for both host and form fields.
            pedidos.Add(r.RequestUri + " " + await r.Content!.ReadAsStringAsync(ct));
            // Every request gets 400 with an invalid_grant body, whatever it asked for.
            return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("{\"error\":\"invalid_grant\"}") };
        }
    }

    [Fact]
    public async Task La_vuelta_de_Microsoft_de_un_buzon_canjea_el_codigo()
    {
        // Both Canje instances append to this list, so requests from the OAuth helper and the mail
        // service both land here.
        var pedidos = new List<string>();
        // Signing key plus the Microsoft client id and secret that the code exchange sends.
        var oauth = new AgendaOAuth(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:Llave"] = "llave-de-prueba-mail",
            ["Settings:Agenda:Videollamadas:Microsoft:ClientId"] = "id-mail",
            ["Settings:Agenda:Videollamadas:Microsoft:ClientSecret"] = "secreto",
        }).Build(), new Canje(pedidos));
        var mail = new AgendaMailService(null!, null!, new Canje(pedidos), oauth, null!, null!);
        // The claims carry alias demo and user 7, the same values placed in the state's "a" and
        // "u" fields.
        var servicio = new AgendaVideollamadasService(null!, new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("UserId", "7")], "test")) }
        }, null!, oauth, mail);
        // The state marks a pending mail connection ("m") for alias demo and user 7. Its expiry
        // ("e") is now plus VidaDelPedido in ticks, so it is still valid when checked.
        string state = oauth.Firmar(new JsonObject
        {
            ["m"] = AgendaConexionPendiente.TipoMail, ["a"] = "demo", ["u"] = 7, ["e"] = (DateTime.UtcNow + AgendaOAuth.VidaDelPedido).Ticks
        });

        // Provider "teams" with code "codigo-1" and the signed state.
        var vuelta = await servicio.VolverAsync("teams", "codigo-1", state, null!, "https://api.empresa.com.ar");

        Assert.StartsWith("Microsoft no aceptó la conexión", vuelta.Mensaje);
        // The recorded request must go to the Microsoft login host and carry code=codigo-1 in its
        // body.
        Assert.Contains(pedidos, p => p.StartsWith("https://login.microsoftonline.com/") && p.Contains("code=codigo-1"));
    }
}
