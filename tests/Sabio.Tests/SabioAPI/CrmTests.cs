using QuataTia.DTOs.CRM;
using SabioAPI.Services.CRM;
using static SabioAPI.Services.CRM.CrmSeguimientoReglas;

namespace Sabio.Tests.SabioAPI;

// CRM ticket follow-up (CrmSeguimientoReglas, what CrmSeguimiento lists for the ticket's agent): who wrote last and
// how long ago decides whether the customer waits for us, whether we wait for the customer, or whether the ticket
// can be closed.
public class CrmTests
{
    private static readonly DateTime Ahora = new(2026, 3, 10, 18, 0, 0);
    private static readonly CrmPrioridadDTO Normal = new() { Numero = CrmPrioridades.Normal, PrimeraRespuestaMinutos = 60 };

    private static Paso Del(Autor quien, DateTime fecha, string texto) => new(fecha, quien, texto, texto, string.Empty, false);

    [Fact]
    public void ElClienteSinRespuestaEsperaDesdeSuPrimerMensajeUnaVezVencidoElPlazoDeLaPrioridad()
    {
        var pasos = new[]
        {
            Del(Autor.Nuestro, Ahora.AddHours(-5), "Hola, ¿en qué te ayudo?"),
            Del(Autor.Contacto, Ahora.AddMinutes(-50), "No me imprime la factura"),
            Del(Autor.Contacto, Ahora.AddMinutes(-30), "¿Me ayudan?"),
        };

        // Within the 60 minutes from the first unanswered message nothing is due yet.
        Assert.Null(Evaluar(pasos, Ahora, Normal, new CrmServicioConfigDTO(), huboRespuesta: true));

        var item = Evaluar(pasos, Ahora.AddMinutes(15), Normal, new CrmServicioConfigDTO(), huboRespuesta: true);

        Assert.NotNull(item);
        Assert.Equal(CrmSeguimientoMotivo.TeEspera, item!.Motivo);
        Assert.Equal(Ahora.AddMinutes(-50), item.Desde);
        Assert.Equal(2, item.Cantidad);
        Assert.Equal(60, item.MinutosObjetivo);
    }

    [Fact]
    public void UnGraciasDespuesDeNuestraRespuestaDejaElTicketParaCerrarPasadoElPlazo()
    {
        var config = new CrmServicioConfigDTO { SeguimientoHorasParaCerrar = 2 };
        var pasos = new[]
        {
            Del(Autor.Contacto, Ahora.AddHours(-6), "No anda el sistema"),
            Del(Autor.Nuestro, Ahora.AddHours(-5), "Ya quedó, probá ahora"),
            Del(Autor.Contacto, Ahora.AddHours(-3), "Graciaaas!"),
        };

        var item = Evaluar(pasos, Ahora, Normal, config, huboRespuesta: true);

        Assert.NotNull(item);
        Assert.Equal(CrmSeguimientoMotivo.ParaCerrar, item!.Motivo);
        // Before the close period the thanks asks for nothing (and never for an answer).
        Assert.Null(Evaluar(pasos, Ahora.AddHours(-2), Normal, config, huboRespuesta: true));
    }

    [Fact]
    public void NuestrosMensajesSinContestarCuentanIntentosSeparadosPorMasDeSeisHoras()
    {
        var config = new CrmServicioConfigDTO { SeguimientoHorasSinRespuesta = 48 };
        var pasos = new[]
        {
            Del(Autor.Contacto, Ahora.AddDays(-4), "¿Pueden pasar a instalar?"),
            Del(Autor.Nuestro, Ahora.AddDays(-3).AddHours(-10), "¿Qué día te queda bien?"),
            Del(Autor.Nuestro, Ahora.AddDays(-3).AddHours(-8), "¿Seguís ahí?"),
            Del(Autor.Nota, Ahora.AddDays(-3).AddHours(-5), "llamé y no atiende"),
            Del(Autor.Nuestro, Ahora.AddDays(-3), "Te escribimos de nuevo por la instalación"),
        };

        var item = Evaluar(pasos, Ahora, Normal, config, huboRespuesta: true);

        Assert.NotNull(item);
        Assert.Equal(CrmSeguimientoMotivo.SinRespuesta, item!.Motivo);
        Assert.True(item.UltimoEsNuestro);
        Assert.Equal(2, item.Cantidad);
        // Before the 48 hours we are still waiting for the customer.
        Assert.Null(Evaluar(pasos, Ahora.AddDays(-2), Normal, config, huboRespuesta: true));
    }

    [Fact]
    public void LosEstadosDeCierreConfiguradosMandanSobreElNombreDelEstado()
    {
        // Without configured closing states only the closing names count, whole and ignoring case.
        var sinLista = new CrmServicioConfigDTO();
        Assert.True(sinLista.EsCierre(7, " finalizado "));
        Assert.False(sinLista.EsCierre(7, "Finalizado parcial"));

        // With a list, the state number decides and the name no longer does.
        var conLista = new CrmServicioConfigDTO { EstadosCierre = [9] };
        Assert.True(conLista.EsCierre(9, "En espera"));
        Assert.False(conLista.EsCierre(7, "Finalizado"));
    }
}
