using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.CRM;

/// <summary>Cuándo se dispara una plantilla .</summary>
public static class CrmPlantillaDisparadores
{
    public const string Manual = "Manual";
    public const string MensajeEntranteSinTicket = "MensajeEntranteSinTicket";
    public const string FueraDeHorario = "FueraDeHorario";
    public const string TicketCreado = "TicketCreado";
    public const string AgenteTomaTicket = "AgenteTomaTicket";
    public const string TicketDelegado = "TicketDelegado";
    public const string CambioEstado = "CambioEstado";

    public static readonly string[] Todos =
    [
        Manual, MensajeEntranteSinTicket, FueraDeHorario, TicketCreado,
        AgenteTomaTicket, TicketDelegado, CambioEstado,
    ];
}

/// <summary>Cómo llega la respuesta automática al cliente (mismo concepto que Respuestas\Envio).</summary>
public static class CrmPlantillaEnvios
{
    /// <summary>El sistema la manda sola; no queda como borrador en ningún lado.</summary>
    public const string Automatico = "automatico";
    /// <summary>
    /// Manda la misma respuesta sin pasar por nadie, por eso se le da una.
    /// El disparo no la creó en ese caso: la propone, y agrega este seguimiento así no la
    /// propone de nuevo cada vez que cambia el estado del ticket.
    /// </summary>
    public const string Sugerido = "sugerido";
    /// <summary>El disparo crea el seguimiento como borrador y el operario decide si lo envía.</summary>
    public const string Manual = "manual";

    public static readonly string[] Todos = [Automatico, Sugerido, Manual];
}

/// <summary>Qué WhatsApp dispara de nuevo la automática (mismo concepto que respuestaAutoRepeticion).</summary>
public static class CrmPlantillaRepeticiones
{
    /// <summary>Una vez por cada ticket.</summary>
    public const string Ticket = "ticket";
    /// <summary>Una vez por día por WhatsApp.</summary>
    public const string Dia = "dia";
    /// <summary>Cada vez que llega un WhatsApp.</summary>
    public const string Siempre = "siempre";

    public static readonly string[] Todos = [Ticket, Dia, Siempre];
}

/// <summary>Un texto automático que el sistema manda o propone según un evento.</summary>
public class CrmPlantillaDTO
{
    /// <summary>Estable, sirve para distinguir una semilla de lo que el operario editó.</summary>
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>Qué dispara el envío.</summary>
    public string Disparador { get; set; } = CrmPlantillaDisparadores.Manual;
    /// <summary>Valor del enum CrmTicketEstado, en null cualquier estado.</summary>
    public int? Estado { get; set; }
    /// <summary>Valor del enum CrmTicketRelactionType, en null cualquiera.</summary>
    public int? Tiporelacion { get; set; }
    public string Texto { get; set; } = string.Empty;
    /// <summary>Automatico, sugerido o manual.</summary>
    public string Envio { get; set; } = CrmPlantillaEnvios.Manual;
    /// <summary>
    /// Vacío significa que esta automática no está en posición de mandar. Sólo significa lo
    /// opuesto para el disparador de fuera de horario: ese no pregunta la cuenta porque
    /// re-correrlo mataría a la ventana de gracia, así que vacío en él se lee como "siempre".
    /// </summary>
    public string UnaVezPor { get; set; } = CrmPlantillaRepeticiones.Ticket;
    /// <summary>
    /// Vacío significa que manda en cualquier momento. A diferencia de la regla de arriba,
    /// el disparador de horario en true no es una alternativa a esto: el horario mira si
    /// hoy es día y está abierto, con la plantilla no estorba ni la reemplaza (en realidad
    /// es lo que la hace correr, porque la automática nacía de ellos).
    /// </summary>
    public bool SoloEnHorario { get; set; }
    public bool Activa { get; set; } = true;
    public int Orden { get; set; }
}

/// <summary>
/// Cuándo está abierto para atender cada día de la semana.
///
/// En el Desk no es un horario de ventas que avisa: es el que decide cuándo la casa manda
/// algo y cuándo no. Planner usa el mismo reloj para no acusar mora, y cuando manda una
/// oportunidad para cambiar de momento también editó un ticket de operaciones.
/// </summary>
public static class CrmHorarioModos
{
    /// <summary>Lunes a viernes de 9 a 18, sábado cerrado. Es el inválido: faltó configurar.</summary>
    public const string Comercial = "comercial";
    /// <summary>Lunes a viernes de 8 a 20 y sábado de 9 a 13.</summary>
    public const string Extendido = "extendido";
    /// <summary>Lo que diga cada día.</summary>
    public const string Personalizado = "personalizado";

    public static readonly string[] Todos = [Comercial, Extendido, Personalizado];
}

/// <summary>Cómo atiende un día: si trabaja y entre qué horas.</summary>
public class CrmHorarioDiaDTO
{
    /// <summary>0 domingo a 6 sábado, como DayOfWeek, así no hay que traducir nada.</summary>
    public int Dia { get; set; }
    public bool Abierto { get; set; }

    /// <summary>
    /// Formato H:mm, de 0:00 a 23:59. Se valida al guardar, no acá: una propiedad atribuida
    /// en un DTO compartido con la clase cliente llegaba al designer como campo solo lectura
    /// y rompía cada controlador del proyecto.
    /// </summary>
    public string Desde { get; set; } = "09:00";
    public string Hasta { get; set; } = "18:00";
}

/// <summary>
/// El horario de atención y la etiqueta para los días cerrados, que son siete y no cinco:
/// el sábado que no abren es normal.
///
/// La forma vieja guardaba dos horarios que se aplicaban por bloque (lunes a viernes y
/// sábado a domingo): no alcanzaba para el ejemplo de 8 a 20, sábado de 9 a 13 y domingos
/// cerrados. Los campos siguen, así lo que ya está guardado se lee y se pasa al nuevo.
/// </summary>
public class CrmHorarioAtencionDTO
{
    public string Modo { get; set; } = CrmHorarioModos.Comercial;

    /// <summary>Siete días, en orden. Lo que hay en Modo decide si se parte de acá.</summary>
    public List<CrmHorarioDiaDTO> Dias { get; set; } = [];


    [Obsolete("Sólo para migrar configuraciones viejas. Usar Dias.")]
    public string? LunVie { get; set; }
    [Obsolete("Sólo para migrar configuraciones viejas. Usar Dias.")]
    public string? Sab { get; set; }
    [Obsolete("Sólo para migrar configuraciones viejas. Usar Dias.")]
    public string? Dom { get; set; }

    /// <summary>
    /// This returns null when the day is missing from Dias, so callers must handle a missing day as
    /// well as a closed one.
    /// </summary>
    public CrmHorarioDiaDTO? Del(DayOfWeek dia) => Dias.FirstOrDefault(d => d.Dia == (int)dia);

    public static List<CrmHorarioDiaDTO> DiasDelModo(string? modo)
    {
        // The comparison ignores case, and null or any other mode falls back to 09:00–18:00,
        // Monday to Friday.
        var extendido = string.Equals(modo, CrmHorarioModos.Extendido, StringComparison.OrdinalIgnoreCase);
        var semana = extendido ? ("08:00", "20:00") : ("09:00", "18:00");

        return Enumerable.Range(0, 7).Select(d => new CrmHorarioDiaDTO
        {
            Dia = d,
            Abierto = d switch { 0 => false, 6 => extendido, _ => true },
            Desde = d == 6 && extendido ? "09:00" : semana.Item1,
            Hasta = d == 6 && extendido ? "13:00" : semana.Item2,
        }).ToList();
    }
}

/// <summary>Todas las automáticas del Desk, que comparten horario.</summary>
public class CrmPlantillasConfigDTO
{
    /// <summary>
    /// Version starts at 1 so that stored configurations can be recognised and upgraded later.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>El interruptor general: apagado, ninguna automática corre.</summary>
    public bool Activo { get; set; } = true;
    public CrmHorarioAtencionDTO Horario { get; set; } = new();
    public List<CrmPlantillaDTO> Plantillas { get; set; } = [];
}

/// <summary>Prioridades con las que se puede avisar, en orden de más a menos común.</summary>
public static class CrmAlertaPrioridades
{
    /// <summary>El nombre que se usa en el DTO. El número sólo sirve para mostrarlas ordenadas.</summary>
    public const string Baja = "baja";
    public const string Media = "media";
    public const string Alta = "alta";

    /// <summary>
    /// Idéntico al de la clase cliente: el editor manda este mismo arreglo a
    /// marcarLeidas, y si los órdenes no coincidieran se marcaría la alerta con
    /// nombres distintos a los que se guardaron.
    /// </summary>
    public static readonly string[] Todas = [Baja, Media, Alta];
}
