using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM
{
    /// <summary>Mensaje del visitante a la entrevista del landing — crear o continuar una sesión.</summary>
    public class LandingEntrevistaMensajeDTO
    {
        /// <summary>Sesión existente. Vacía = se abre una nueva.</summary>
        public string? Sesion { get; set; }
        /// <summary>
        /// A message sent by the visitor. Sesion decides whether it continues an existing session
        /// or starts one.
        /// </summary>
        public string? Texto { get; set; }
        /// <summary>empresa | rubro — por dónde nació.</summary>
        public string? Modo { get; set; }
        /// <summary>Lo que el visitante ve hoy en la vitrina.</summary>
        public LandingVitrinaContextoDTO? Vitrina { get; set; }
        /// <summary>Código del sitio.</summary>
        public string? Sitio { get; set; }
    }

    /// <summary>Lo que el visitante ve hoy en la vitrina.</summary>
    public class LandingVitrinaContextoDTO
    {
        public string? Rubro { get; set; }
        /// <summary>Cajitas que el visitante ya descartó.</summary>
        public List<string>? Apagadas { get; set; }
        /// <summary>inicio | vivo | pedir.</summary>
        public string? Pantalla { get; set; }
        /// <summary>
        /// True when the visitor's screen is showing the phone option.
        /// </summary>
        public bool Telefono { get; set; }
    }

    /// <summary>
    /// Reply from the interview. Notas holds what has been learned so far, one entry per topic.
    /// </summary>
    public class LandingEntrevistaRespuestaDTO : ResponseModelDTO
    {
        /// <summary>Identifica la sesión del visitante. Vacía si no se pudo abrir.</summary>
        public string Sesion { get; set; } = string.Empty;
        public string Texto { get; set; } = string.Empty;
        public List<LandingEntrevistaNotaDTO> Notas { get; set; } = new();
        /// <summary>La entrevista está completa: el front ofrece cerrar.</summary>
        public bool Listo { get; set; }
        /// <summary>Respuestas que le quedan antes del cierre automático; null = sin tope conocido.</summary>
        public int? Restantes { get; set; }
        /// <summary>El visitante pidió hablar con una persona o conocer el producto.</summary>
        public bool PideDemo { get; set; }
    }

    /// <summary>
    /// A topic and the value recorded for it.
    /// </summary>
    public class LandingEntrevistaNotaDTO
    {
        public string Tema { get; set; } = string.Empty;
        public string Valor { get; set; } = string.Empty;
    }

    /// <summary>
    /// Closes a session and leaves the contact details. Sesion ties it to the interview.
    /// </summary>
    public class LandingEntrevistaCerrarDTO
    {
        public string? Sesion { get; set; }
        public string? Nombre { get; set; }
        public string? Empresa { get; set; }
        public string? Contacto { get; set; }
        public string? Preferencia { get; set; }
        public string? Sitio { get; set; }
    }

    /// <summary>Pedido de demo desde el landing.</summary>
    public class LandingDemoPedidoDTO
    {
        /// <summary>
        /// All fields are optional. Sesion links the demo request to an interview, if there was
        /// one.
        /// </summary>
        public string? Nombre { get; set; }
        public string? Empresa { get; set; }
        public string? Contacto { get; set; }
        public string? Preferencia { get; set; }
        public string? Comentario { get; set; }
        /// <summary>Rubro elegido y cajitas apagadas por el visitante.</summary>
        public string? Rubro { get; set; }
        public List<string>? Apagadas { get; set; }
        public string? Sesion { get; set; }
        /// <summary>Código del sitio.</summary>
        public string? Sitio { get; set; }
    }
}
