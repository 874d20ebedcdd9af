namespace QuataTia.DTOs.Agenda;

/// <summary>Acciones sobre los mensajes de la bandeja.</summary>
public enum MailAccion
{
    /// <summary>
    /// Eliminar and EliminarDefinitivo are separate actions; only the second is final.
    /// </summary>
    Leido = 0,
    NoLeido = 1,
    Marcar = 2,
    Desmarcar = 3,
    Archivar = 4,
    Eliminar = 5,
    EliminarDefinitivo = 6,
    Mover = 7,
    NoDeseado = 8,
    NoEsNoDeseado = 9
}

/// <summary>Cómo se da de baja de un remitente.</summary>
public enum MailBajaComo
{
    Ninguna = 0,
    UnClic = 1,
    Mail = 2,
    Link = 3
}

/// <summary>Límites de la búsqueda de mails.</summary>
public static class MailBuscarReglas
{
    /// <summary>
    /// Caps on the query text and on how many results one search returns.
    /// </summary>
    public const int MaxPregunta = 300;
    public const int MaxKql = 300;
    public const int MaxResultados = 50;
    /// <summary>
    /// Waiting windows are measured both in days and in hours.
    /// </summary>
    public const int DiasEsperando = 30;
    public const int HorasEsperando = 24;
}

/// <summary>Tipo de evento del espejo de la bandeja.</summary>
public enum MailEventoTipo
{
    /// <summary>
    /// Latido is a keep-alive and carries no mailbox change.
    /// </summary>
    Listo = 0,
    Nuevo = 1,
    Cambio = 2,
    Borrado = 3,
    Resincronizar = 4,
    Latido = 5
}

public enum MailFiltro
{
    Todos = 0,
    NoLeidos = 1,
    Marcados = 2,
    Adjuntos = 3
}

public enum MailIaPedido
{
    Resumir = 0,
    Redactar = 1,
    Sugerir = 2,
    Mejorar = 3
}

/// <summary>Límites de la limpieza de la bandeja.</summary>
public static class MailLimpiezaReglas
{
    /// <summary>
    /// Caps on one cleanup pass: mails read, headers sampled and mails archived.
    /// </summary>
    public const int MaxMensajes = 300;
    public const int MaxEncabezados = 30;
    public const int MinPrioritarios = 3;
    public const int MaxArchivar = 500;
}

public enum MailModo
{
    Nuevo = 0,
    Responder = 1,
    ResponderTodos = 2,
    Reenviar = 3
}
