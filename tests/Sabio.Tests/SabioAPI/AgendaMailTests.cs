using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace Sabio.Tests.SabioAPI;

/// <summary>Las reglas con que el mail de la agenda lee direcciones, adjuntos y envíos antes de mandarlos (MailReglas).</summary>
public class AgendaMailTests
{
    private static MailDireccionDTO D(string d) => new() { Direccion = d };

    private static MailEnviarRequestDTO Nuevo(params string[] para)
        => new() { Buzon = "yo@empresa.com.ar", Modo = MailModo.Nuevo, Asunto = "Hola", Para = [.. para.Select(D)] };

    [Fact]
    public void Direccion_pide_una_sola_arroba_un_punto_en_el_dominio_y_ningun_espacio()
    {
        Assert.True(MailReglas.DireccionValida("  ana@empresa.com.ar "));
        Assert.False(MailReglas.DireccionValida("ana@@empresa.com"));
        Assert.False(MailReglas.DireccionValida("@empresa.com"));
        Assert.False(MailReglas.DireccionValida("ana@.com"));
        Assert.False(MailReglas.DireccionValida("ana@empresa"));
        Assert.False(MailReglas.DireccionValida("ana@empresa.com."));
        Assert.False(MailReglas.DireccionValida("ana perez@empresa.com"));
        Assert.False(MailReglas.DireccionValida(null));
    }

    [Fact]
    public void Bytes_se_calculan_del_base64_descontando_el_relleno()
    {
        Assert.Equal(3, MailReglas.Bytes(new MailAdjuntoNuevoDTO { Base64 = "QUJD" }));
        Assert.Equal(2, MailReglas.Bytes(new MailAdjuntoNuevoDTO { Base64 = "QUI=" }));
        Assert.Equal(1, MailReglas.Bytes(new MailAdjuntoNuevoDTO { Base64 = "QQ==" }));
    }

    [Fact]
    public void Una_respuesta_necesita_el_mensaje_original_salvo_que_reanude_un_borrador()
    {
        var r = Nuevo("ana@empresa.com");
        r.Modo = MailModo.Responder;
        Assert.Equal("Falta el mensaje que se responde.", MailReglas.ValidarEnvio(r));

        r.BorradorId = "borrador-1";
        Assert.Null(MailReglas.ValidarEnvio(r));

        // En una respuesta el asunto y el cuerpo pueden venir vacíos: los pone la conversación.
        r.Asunto = string.Empty;
        Assert.Null(MailReglas.ValidarEnvio(r));
    }

    [Fact]
    public void Destinatarios_un_borrador_puede_no_tenerlos_pero_nunca_mas_de_cien_ni_uno_mal_escrito()
    {
        Assert.Equal("Poné al menos un destinatario.", MailReglas.ValidarEnvio(Nuevo()));

        var borrador = Nuevo();
        borrador.Borrador = true;
        Assert.Null(MailReglas.ValidarEnvio(borrador));

        var muchos = Nuevo([.. Enumerable.Range(0, 60).Select(i => $"a{i}@empresa.com")]);
        muchos.Cc = [.. Enumerable.Range(0, 41).Select(i => D($"c{i}@empresa.com"))];
        Assert.Equal("Hasta 100 destinatarios por mensaje.", MailReglas.ValidarEnvio(muchos));

        var mal = Nuevo("ana@empresa.com");
        mal.Cco = [D("pepe@empresa")];
        Assert.Equal("Revisá esta dirección: pepe@empresa", MailReglas.ValidarEnvio(mal));
    }

    [Fact]
    public void Adjuntos_cada_uno_hasta_20_MB_y_entre_todos_hasta_25_MB()
    {
        // 24 MB de base64 son 18 MB: uno pasa solo, dos juntos no.
        string dieciocho = new('A', 24 * 1024 * 1024);
        var r = Nuevo("ana@empresa.com");
        r.Adjuntos = [new() { Nombre = "a.pdf", Base64 = dieciocho }, new() { Nombre = "b.pdf", Base64 = dieciocho }];
        Assert.Equal("Los adjuntos suman más de 25 MB: sacá alguno o compartilo con un link.", MailReglas.ValidarEnvio(r));

        r.Adjuntos = [new() { Nombre = "a.pdf", Base64 = dieciocho }];
        Assert.Null(MailReglas.ValidarEnvio(r));

        r.Adjuntos = [new() { Nombre = "grande.zip", Base64 = new string('A', 28 * 1024 * 1024) }];
        Assert.Equal("«grande.zip» pesa más de 20 MB: compartilo con un link.", MailReglas.ValidarEnvio(r));

        r.Adjuntos = [new() { Nombre = "vacio.txt", Base64 = "" }];
        Assert.Equal("Uno de los adjuntos está vacío.", MailReglas.ValidarEnvio(r));
    }

    [Fact]
    public void Destinatarios_de_una_automatizacion_se_separan_sin_repetir_y_lo_que_no_es_mail_queda_aparte()
    {
        // Coma, punto y coma, salto de línea o espacio separan; el repetido (sin mirar mayúsculas)
        // se deja con la primera escritura; lo que no es mail va a los inválidos tal cual.
        var (validos, invalidos) = CuboEnvioAgenda.Destinatarios("Ana@Empresa.com; pepe@x.com.ar,ana@empresa.com\nsin-arroba  juan@empresa");
        Assert.Equal(["Ana@Empresa.com", "pepe@x.com.ar"], validos);
        Assert.Equal(["sin-arroba", "juan@empresa"], invalidos);
    }

    [Fact]
    public void Una_automatizacion_dispara_solo_su_ultimo_turno_vencido_y_el_proximo_es_estrictamente_despues()
    {
        var semanal = new CuboEnvioConfigDTO { Frecuencia = CuboEnvioFrecuencia.Semanal, Dias = [1, 4], Hora = "08:00" };
        var jueves = new DateTime(2024, 2, 8, 8, 0, 0);
        // A la hora justa el turno ya venció y no es el próximo; del lunes atrasado no se acuerda.
        Assert.Equal(jueves, CuboEnvioAgenda.UltimoTurno(semanal, jueves));
        Assert.Equal(new DateTime(2024, 2, 12, 8, 0, 0), CuboEnvioAgenda.ProximoTurno(semanal, jueves));
        Assert.Equal(new DateTime(2024, 2, 5, 8, 0, 0), CuboEnvioAgenda.UltimoTurno(semanal, jueves.AddMinutes(-1)));

        // Una sola vez: antes de su hora no venció; después no hay próximo.
        var unaVez = new CuboEnvioConfigDTO { Frecuencia = CuboEnvioFrecuencia.UnaVez, Fecha = jueves.Date, Hora = "08:00" };
        Assert.Null(CuboEnvioAgenda.UltimoTurno(unaVez, jueves.AddMinutes(-1)));
        Assert.Null(CuboEnvioAgenda.ProximoTurno(unaVez, jueves));
    }

    // Las etiquetas con que AgendaMailService ordena una bandeja (OrdenarAsync): sin "Para responder" (reservada), la primera de
    // las que sólo difieren en mayúsculas, hasta siete, sin descripción vacía y con "preset7" si el color no es de Outlook.
    [Fact]
    public void Ordenar_normaliza_las_etiquetas_pedidas()
    {
        List<MailEtiquetaDTO> pedidas =
        [
            new() { Nombre = " para responder ", Color = "preset1" },
            new() { Nombre = " Clientes ", Color = "preset2", Descripcion = "  " },
            new() { Nombre = "CLIENTES", Color = "preset3" },
            new() { Nombre = "Bancos", Color = "rojo" },
            .. Enumerable.Range(1, 8).Select(i => new MailEtiquetaDTO { Nombre = $"E{i}", Color = "preset4" })
        ];
        var etiquetas = (List<MailEtiquetaDTO>)typeof(global::SabioAPI.Services.Agenda.Mail.AgendaMailService)
            .GetMethod("Etiquetas", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [pedidas])!;

        Assert.Equal(["Clientes", "Bancos", "E1", "E2", "E3", "E4", "E5"], etiquetas.Select(e => e.Nombre));
        Assert.Equal("preset2", etiquetas[0].Color);
        Assert.Null(etiquetas[0].Descripcion);
        Assert.Equal("preset7", etiquetas[1].Color);
    }
}
