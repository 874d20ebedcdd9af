using System;
using System.Collections.Generic;
using System.Linq;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class MailBuzonDTO
{
    public string Id { get; set; } = string.Empty;
    public string CuentaId { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    /// <summary>
    /// Propio and Google come with the shared and personal mailboxes of the account, so the client
    /// can tell them apart.
    /// </summary>
    public bool Propio { get; set; }
    public bool Google { get; set; }
    // Con eso, un mensaje nuevo se ordena solo al entrar.
    public bool OrdenAuto { get; set; }
    public List<MailEtiquetaDTO> Etiquetas { get; set; } = new();

    public MailBuzonDTO() { }
}

public class MailCuentaDTO
{
    public string Id { get; set; } = string.Empty;
    // microsoft o google.
    public string Proveedor { get; set; } = "microsoft";
    public string Direccion { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    public bool Conectada { get; set; }
    public bool PermiteCompartidos { get; set; }
    public string? Firma { get; set; }
    public List<MailBuzonDTO> Buzones { get; set; } = new();

    public MailCuentaDTO() { }
}

public class MailCuentasDTO : ResponseModelDTO
{
    public bool Configurado { get; set; }
    public bool ConfiguradoGoogle { get; set; }
    public bool Selrovik { get; set; }
    public List<MailCuentaDTO> Cuentas { get; set; } = new();

    public MailCuentasDTO() { }
}

public class MailFirmaRequestDTO
{
    public string? Html { get; set; }

    public MailFirmaRequestDTO() { }
}

public class MailConectarDTO : ResponseModelDTO
{
    public string? Url { get; set; }

    public MailConectarDTO() { }
}

public class MailCompartidoRequestDTO
{
    public string Direccion { get; set; } = string.Empty;

    public MailCompartidoRequestDTO() { }
}

public class MailCarpetaDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    // Lo que falta leer.
    public int NoLeidos { get; set; }
    public int Total { get; set; }
    // inbox, drafts, sentitems, deleteditems, junkemail, archive, outbox: iguales
    // en las dos cuentas, así a «sentitems» no le cambia el nombre cuando es Gmail.
    public string? Clave { get; set; }
    public List<MailCarpetaDTO> Hijas { get; set; } = new();

    public MailCarpetaDTO() { }
}

public class MailCarpetasDTO : ResponseModelDTO
{
    public List<MailCarpetaDTO> Carpetas { get; set; } = new();
    public int OtrosNoLeidos { get; set; }

    public MailCarpetasDTO() { }
}

public class MailDireccionDTO
{
    public string Direccion { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    // "microsoft" o "google": el ícono de Gmail o Outlook, de dónde salió.
    public string? Origen { get; set; }

    public MailDireccionDTO() { }
}

public class MailResumenDTO
{
    public string Id { get; set; } = string.Empty;
    // A qué buzón pertenece y a qué conversación: alcanza para ubicarlo todo.
    public string Buzon { get; set; } = string.Empty;
    public string? ConversacionId { get; set; }
    public MailDireccionDTO? De { get; set; }
    public string Asunto { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public bool Leido { get; set; }
    public bool Marcado { get; set; }
    public bool Adjuntos { get; set; }
    public bool Importante { get; set; }
    public bool Borrador { get; set; }
    public bool Otros { get; set; }
    public List<MailDireccionDTO> Para { get; set; } = new();
    public string Vista { get; set; } = string.Empty;
    public List<string> Categorias { get; set; } = new();

    public MailResumenDTO() { }
}

public class MailListaDTO : ResponseModelDTO
{
    public List<MailResumenDTO> Mensajes { get; set; } = new();
    public string? Siguiente { get; set; }
    // Los buzones que no se pudieron leer del todo. Así el fallo no tapa a los
    // de al lado.
    public List<string> BuzonesConError { get; set; } = new();

    public MailListaDTO() { }
}

public class MailNovedadBuzonDTO
{
    public string Buzon { get; set; } = string.Empty;
    public int NoLeidos { get; set; }
    public int NoLeidosOtros { get; set; }
    // Los que llegaron después del «hasta».
    public List<MailResumenDTO> Nuevos { get; set; } = new();

    public MailNovedadBuzonDTO() { }
}

public class MailNovedadesDTO : ResponseModelDTO
{
    public List<MailNovedadBuzonDTO> Buzones { get; set; } = new();
    // El momento que cubre el dato: el del cliente pone el próximo «hasta»
    // sin confiar en que los relojes estén de acuerdo.
    public DateTime Hasta { get; set; }

    public MailNovedadesDTO() { }
}

public class MailAdjuntoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Tipo { get; set; }
    public long Bytes { get; set; }

    public MailAdjuntoDTO() { }
}

public class MailMensajeDTO : MailResumenDTO
{
    public string? Web { get; set; }
    public List<MailDireccionDTO> Cc { get; set; } = new();
    public List<MailDireccionDTO> Cco { get; set; } = new();
    public List<MailAdjuntoDTO> Archivos { get; set; } = new();
    public string Html { get; set; } = string.Empty;
    // Adónde se responde: no siempre al remitente sino a donde apunte el mail mismo.
    public List<MailDireccionDTO> ResponderA { get; set; } = new();

    public MailMensajeDTO() { }
}

public class MailHiloDTO : ResponseModelDTO
{
    public string Asunto { get; set; } = string.Empty;
    public List<MailMensajeDTO> Mensajes { get; set; } = new();

    public MailHiloDTO() { }
}

public class MailAccionRequestDTO
{
    /// <summary>
    /// Ids can belong to a single Buzon only, because the request carries one mailbox.
    /// </summary>
    public List<string> Ids { get; set; } = new();
    public MailAccion Accion { get; set; }
    // Para mover: a qué carpeta.
    public string Buzon { get; set; } = string.Empty;
    public string? Carpeta { get; set; }

    public MailAccionRequestDTO() { }
}

public class MailAdjuntoNuevoDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Base64 { get; set; } = string.Empty;
    public string? Tipo { get; set; }

    public MailAdjuntoNuevoDTO() { }
}

public class MailEnviarRequestDTO
{
    // El buzón desde el que sale.
    public string Buzon { get; set; } = string.Empty;
    // Cuando es respuesta, el mensaje original: sin esto no hay conversación.
    public string? MensajeId { get; set; }
    public MailModo Modo { get; set; }
    public List<MailDireccionDTO> Para { get; set; } = new();
    public List<MailDireccionDTO> Cc { get; set; } = new();
    public List<MailDireccionDTO> Cco { get; set; } = new();
    // En una respuesta viene vacío: Graph conserva el asunto de la conversación.
    public string Asunto { get; set; } = string.Empty;
    public string Html { get; set; } = string.Empty;
    public List<MailAdjuntoNuevoDTO> Adjuntos { get; set; } = new();
    // Los archivos que quedaron en el borrador y se quitan.
    public List<string> QuitarAdjuntos { get; set; } = new();
    // Guarda en borradores en vez de mandar, y reanuda el que viene con este id.
    public bool Borrador { get; set; }
    public string? BorradorId { get; set; }

    public MailEnviarRequestDTO() { }
}

public class MailEnviarDTO : ResponseModelDTO
{
    public string? Mensaje { get; set; }
    // Cuando se guardó en borradores, el id para reanudarlo.
    public string? Id { get; set; }

    public MailEnviarDTO() { }
}

public class MailIaRequestDTO
{
    public MailIaPedido Pedido { get; set; }
    // El borrador que se afina, o el mensaje que se resume o contesta.
    public string? Buzon { get; set; }
    public string? MensajeId { get; set; }
    public string? Instruccion { get; set; }
    // Lo que se puso antes de pedirle: punto de partida y destinatarios, si los hay.
    public List<MailDireccionDTO> Para { get; set; } = new();
    public string? Texto { get; set; }
    public string? Asunto { get; set; }

    public MailIaRequestDTO() { }
}

public class MailIaDTO : ResponseModelDTO
{
    public string? Resumen { get; set; }
    public List<MailDireccionDTO> Para { get; set; } = new();
    public List<MailDireccionDTO> Cc { get; set; } = new();
    public List<string> Puntos { get; set; } = new();
    public string? Pedido { get; set; }
    public string? Texto { get; set; }
    public string? Asunto { get; set; }
    // Cuando junto a lo que entendió pregunta algo, las opciones para clicar.
    public List<string> Opciones { get; set; } = new();
    // La traza del trabajo: cómo llegó al resultado y por qué no hizo lo que pediste.
    public List<string> Notas { get; set; } = new();

    public MailIaDTO() { }
}

public class MailContactosDTO : ResponseModelDTO
{
    public List<MailDireccionDTO> Opciones { get; set; } = new();

    public MailContactosDTO() { }
}

public class MailFotosRequestDTO
{
    public List<string> Direcciones { get; set; } = new();

    public MailFotosRequestDTO() { }
}

public class MailFotosDTO : ResponseModelDTO
{
    /// <summary>
    /// The key is the address that was asked for. A null value means there is no photo.
    /// </summary>
    public Dictionary<string, string?> Fotos { get; set; } = new();

    public MailFotosDTO() { }
}

public class MailQuienDTO : ResponseModelDTO
{
    public bool Encontrado { get; set; }
    public int Numero { get; set; }
    public string? Nombre { get; set; }
    // compania, persona o interno, en minúsculas como quedó en la tabla.
    public string? Tipo { get; set; }
    public string? Telefono { get; set; }
    public string? Cuit { get; set; }

    public MailQuienDTO() { }
}

// Lo que manda el motor de correo: el aviso liviano por el que el correo se
// actualiza sin recargar.
public class MailEventoDTO
{
    public MailEventoTipo Tipo { get; set; }
    public string? Buzon { get; set; }
    public string? Id { get; set; }
    public MailResumenDTO? Mensaje { get; set; }
    // En el aviso de contador, el nuevo número del buzón.
    public int? NoLeidos { get; set; }
    // Solo lo es el mensaje que entró ahora, para no sonar por lo que llegó
    // mientras estaba sin red.
    public bool Reciente { get; set; }
    public bool EnVivo { get; set; }
}

// Las carpetas reservadas de la cuenta, con sus íconos.
public static class MailCarpetas
{
    public const string Entrada = "inbox";
    public const string Borradores = "drafts";
    public const string Enviados = "sentitems";
    public const string Eliminados = "deleteditems";
    public const string NoDeseado = "junkemail";
    public const string Archivo = "archive";
    public const string Salida = "outbox";

    /// <summary>
    /// This is the fixed order in which reserved folders are shown, ahead of any user folders.
    /// </summary>
    public static readonly string[] Orden = { Entrada, Borradores, Enviados, Eliminados, NoDeseado, Archivo, Salida };

    /// <summary>
    /// Inbox and archive use their own key as the icon name. Any folder without a key gets
    /// "folder".
    /// </summary>
    public static string Icono(string clave) => clave switch
    {
        Entrada => Entrada,
        Borradores => "edit",
        Enviados => "send",
        Eliminados => "trash-2",
        NoDeseado => "ban",
        Archivo => Archivo,
        Salida => "upload",
        _ => "folder",
    };
}

// Las reglas del correo que se validan antes de ir a Graph.
public static class MailReglas
{
    /// <summary>
    /// This value stands for every mailbox at once wherever a single Buzon is expected.
    /// </summary>
    public const string TodosLosBuzones = "*";

    // Los límites de Graph: se dicen antes de mandar, no como un error de este.
    public const long MaxBytesAdjunto = 20L * 1024 * 1024;
    public const long MaxBytesAdjuntos = 25L * 1024 * 1024;
    public const long MaxBytesDirecto = 3L * 1024 * 1024;
    public const int MaxDestinatarios = 100;
    public const int PorPagina = 40;

    // El resto lo valida Graph, que tiene más criterio; acá solo lo que nos ahorra una vuelta.
    public static string? ValidarEnvio(MailEnviarRequestDTO r)
    {
        if (string.IsNullOrWhiteSpace(r.Buzon))
            return "Elegí desde qué cuenta sale.";
        // A reply or forward needs the original message, unless it resumes a draft that already
        // points to it.
        if (r.Modo != MailModo.Nuevo && string.IsNullOrWhiteSpace(r.MensajeId) && string.IsNullOrWhiteSpace(r.BorradorId))
            return "Falta el mensaje que se responde.";

        // Null lists are treated as empty, so a client that leaves out Cc or Cco still passes.
        var todos = (r.Para ?? new()).Concat(r.Cc ?? new()).Concat(r.Cco ?? new()).ToList();
        // A draft can be saved with no recipients. The limit of 100 and the format checks still
        // apply to any recipients it does have.
        if (!r.Borrador && todos.Count == 0)
            return "Poné al menos un destinatario.";
        if (todos.Count > MaxDestinatarios)
            return $"Hasta {MaxDestinatarios} destinatarios por mensaje.";
        foreach (var d in todos)
            if (d == null || !DireccionValida(d.Direccion))
                return "Revisá esta dirección: " + d?.Direccion;

        // Only new messages need a subject or body. In a reply, the quoted conversation already
        // fills them.
        if (!r.Borrador && r.Modo == MailModo.Nuevo && string.IsNullOrWhiteSpace(r.Asunto) && string.IsNullOrWhiteSpace(r.Html))
            return "El mensaje está vacío.";

        long total = 0;
        foreach (var a in r.Adjuntos ?? new())
        {
            if (a == null || string.IsNullOrWhiteSpace(a.Nombre) || string.IsNullOrWhiteSpace(a.Base64))
                return "Uno de los adjuntos está vacío.";
            // The size is estimated from the Base64 text instead of decoding it, so an oversized
            // file is rejected before it uses memory.
            var bytes = Bytes(a);
            if (bytes > MaxBytesAdjunto)
                return $"«{a.Nombre}» pesa más de {MaxBytesAdjunto / 1024 / 1024} MB: compartilo con un link.";
            total += bytes;
        }
        // Each file can be under 20 MB and still fail here when the sum passes 25 MB.
        if (total > MaxBytesAdjuntos)
            return $"Los adjuntos suman más de {MaxBytesAdjuntos / 1024 / 1024} MB: sacá alguno o compartilo con un link.";

        return null;
    }

    public static long Bytes(MailAdjuntoNuevoDTO a)
    {
        var b64 = a.Base64;
        // Every 4 Base64 characters hold 3 bytes, minus one byte for each trailing '='. For
        // example, "QUJD" is 3 bytes and "QQ==" is 1.
        return b64.Length / 4L * 3L - (b64.EndsWith("==") ? 2 : b64.EndsWith('=') ? 1 : 0);
    }

    public static bool DireccionValida(string? d)
    {
        if (string.IsNullOrWhiteSpace(d))
            return false;
        d = d.Trim();
        var arroba = d.IndexOf('@');
        return arroba > 0 && arroba == d.LastIndexOf('@') && d.IndexOf('.', arroba) > arroba + 1 && !d.EndsWith('.')
            && !d.Any(char.IsWhiteSpace);
    }
}
