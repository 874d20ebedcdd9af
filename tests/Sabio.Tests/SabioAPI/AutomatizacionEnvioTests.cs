using QuataTia.DTOs.Agenda;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

/// <summary>El envío de una automatización: a quiénes y desde qué cuenta sale el mail armado.</summary>
public class AutomatizacionEnvioTests
{
    private sealed class MailerAnotador : IAgendaMailer
    {
        public List<(int Usuario, IReadOnlyList<string> Para, string Asunto)> Enviados { get; } = [];
        public Task<string> AvisoConfiguracionAsync(string alias) => Task.FromResult<string>(null!);
        public Task<string> EnviarComoEmpresaAsync(string alias, string para, string responderA, string asunto, string html,
            IReadOnlyList<AgendaAdjunto> adjuntos, CancellationToken ct) => Task.FromResult<string>(null!);
        public Task<AgendaEnvio> EnviarDeAsync(string alias, int usuario, IReadOnlyList<string> para, string responderA, string asunto, string html,
            IReadOnlyList<AgendaAdjunto> adjuntos, CancellationToken ct)
        {
            Enviados.Add((usuario, para, asunto));
            return Task.FromResult(new AgendaEnvio(null!, true));
        }
    }

    [Fact]
    public async Task La_prueba_sale_a_los_mails_validos_de_Para_desde_la_cuenta_del_responsable()
    {
        var mailer = new MailerAnotador();
        var config = new AutomatizacionConfigDTO { Para = "ana@empresa.com; no-es-mail", CreadoPor = 3, Responsable = 5, Nombre = "Ventas" };

        var r = await new AutomatizacionEnvio(mailer, null!, null!, null!, null!)
            .EnviarAsync("demo", config, new AutomatizacionArmado { Asunto = "Ventas de ayer", Html = "<p>hola</p>" }, true, CancellationToken.None);

        Assert.Null(r.Motivo);
        Assert.Equal(["ana@empresa.com"], r.Destinatarios);
        var enviado = Assert.Single(mailer.Enviados);
        Assert.Equal(5, enviado.Usuario);
        Assert.Equal("Prueba · Ventas de ayer", enviado.Asunto);
    }

    [Fact]
    public async Task Sin_mails_en_Para_ni_WhatsApp_no_sale_nada_y_dice_por_que()
    {
        var mailer = new MailerAnotador();
        var r = await new AutomatizacionEnvio(mailer, null!, null!, null!, null!)
            .EnviarAsync("demo", new AutomatizacionConfigDTO { Para = "nadie" }, new AutomatizacionArmado { Html = "x" }, false, CancellationToken.None);

        Assert.NotNull(r.Motivo);
        Assert.Empty(r.Destinatarios);
        Assert.Empty(mailer.Enviados);
    }
}
