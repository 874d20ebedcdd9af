using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Agenda;

/// <summary>
/// Numeric values travel between client and server; keep existing numbers stable.
/// </summary>
public enum AgendaOrigen
{
    Recordatorio = 0,
    CrmTicket = 1,
    CrmAlerta = 2
}

/// <summary>
/// DiasHabiles means Monday to Friday repetition, separate from Diaria.
/// </summary>
public enum AgendaRepeticion
{
    Nunca = 0,
    Diaria = 1,
    DiasHabiles = 2,
    Semanal = 3,
    Mensual = 4,
    Anual = 5
}

public enum AgendaAsistencia
{
    SinRespuesta = 0,
    Va = 1,
    NoVa = 2,
    TalVez = 3
}

public enum AgendaAccion
{
    Hecho = 0,
    Reabrir = 1,
    Posponer = 2,
    Responder = 3,
    Asistencia = 4,
    Tildar = 5
}

/// <summary>Notas multimedia de Agenda Selrovik (2.63.5): el cuerpo pasa a ser ordenado —
/// Notion por debajo, nada de RTF en C#. JSON [{t,k,v?,e?}] en AgendaEventos.Notas.</summary>
public enum AgendaNotaBloque
{
    /// <summary>
    /// Stored as numbers in the Notas JSON, so renumbering breaks saved notes.
    /// </summary>
    Parrafo = 0,
    Titulo = 1,
    Punto = 2,
    Numero = 3,
    Tarea = 4,
    Vacio = 5
}

public enum AgendaNotaEstilo
{
    Texto = 0,
    Negrita = 1,
    Cursiva = 2,
    Codigo = 3,
    Link = 4
}

/// <summary>Acciones editoriales sobre un evento de Agenda Selrovik, sin GestionSabio
/// (2.63.5). El cliente arma la acción + un campo de texto y la manda a
/// /SelrovikApi/Agenda/Accion (preflight + audit + journal).</summary>
public enum AgendaSelrovikAccion
{
    /// <summary>
    /// Each action reads the single text field differently, as noted per value.
    /// </summary>
    Deshacer = 0,   // texto = EventoJson del journal, o fechas separadas por coma
    Hecho = 1,
    Reabrir = 2,
    Mover = 3,      // texto = instantes a mover, un "yyyy-MM-ddTHH:mm,..." por línea
    Color = 4,      // texto = AgendaColores.Normalizar
    Mail = 5,       // texto = asunto, y el cuerpo viene en Cuerpo
    Borrar = 6,     // definitivo, con registro en el journal
    Vincular = 7,   // texto = JSON de presencias: [{"tz":"GASTOS","id":2345}]
    Videollamada = 8,  // texto = URL de la videollamada (vacío = quitar)
    Link = 9           // texto = URL del vínculo-web (vacío = quitar)
}

/// <summary>Bandeja de aprobación Selrovik (2.63.5): cada mail-flow que sale de Selrovik se
/// registra como intento antes de enviar — Pendiente hasta una decisión humana y, recién
/// al aprobar, Enviado (destino interno) o EnBorradores (destino externo, para completar
/// en el admin de GestionSabio).</summary>
public enum SelrovikMailEstado
{
    /// <summary>
    /// Every mail starts as Pendiente; only an approval moves it to Enviado or EnBorradores.
    /// </summary>
    Pendiente = 0,
    Enviado = 1,       // salió a destino interno
    EnBorradores = 2,  // salió a destino externo Admin (llega vacío)
    Descartado = 3     // la descarta quien supervisa
}

/// <summary>Tipos del espejo de cambios de Agenda Selrovik (AgendaSelrovik.EventosLog).</summary>
public enum AgendaSelrovikHecho
{
    /// <summary>
    /// Values are written to the change log, so keep numbers fixed.
    /// </summary>
    Creado = 0,
    Modificado = 1,
    Accion = 2,
    Borrado = 3
}

public enum AgendaVinculo
{
    Ninguno = 0,
    Cliente = 1,
    Usuario = 2,
    Vendedor = 3,
    Comprobante = 4,
    Ticket = 5,
    Tarea = 6,
    /// <summary>A link to a calendar event; related-item lookups skip it.</summary>
    Evento = 7
}
