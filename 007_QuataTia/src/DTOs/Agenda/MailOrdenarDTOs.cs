using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda
{
    // Lo que propone la IA (o lo que había antes), para decirlo.
    public class MailOrdenPropuestaDTO
    {
        public string Nombre { get; set; }
        public string Direccion { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public int NoLeidos { get; set; }
        public string Asunto { get; set; }
        public bool Otros { get; set; }
        public bool Mover { get; set; }
        public string Etiqueta { get; set; }
        public string Motivo { get; set; }
    }

    // De la IA, para que la app presente la propuesta.
    public class MailOrdenDTO : ResponseModelDTO
    {
        public int Mensajes { get; set; }
        public int Remitentes { get; set; }
        public bool Auto { get; set; }
        /// <summary>
        /// Label set proposed alongside the changes; each Cambios entry names its label through
        /// Etiqueta.
        /// </summary>
        public List<MailEtiquetaDTO> Etiquetas { get; set; } = new();
        public List<MailOrdenPropuestaDTO> Cambios { get; set; } = new();
    }

    public class MailOrdenRemitenteDTO
    {
        public string Nombre { get; set; }
        public string Direccion { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a sender sent without this field is moved, not only labelled.
        /// </summary>
        public bool Mover { get; set; } = true;
        /// <summary>
        /// Marks a sender for the catch-all bucket instead of a named label; its effect depends on
        /// the service that applies the request.
        /// </summary>
        public bool Otros { get; set; }
        public string Etiqueta { get; set; }
        /// <summary>Also leaves a rule (Outlook override, Gmail filter) so later mail from the sender goes the same way.</summary>
        public bool Reglas { get; set; }
    }

    public class MailOrdenarRequestDTO
    {
        public string Buzon { get; set; } = string.Empty;
        public List<MailOrdenRemitenteDTO> Remitentes { get; set; } = new();
        public List<MailEtiquetaDTO> Etiquetas { get; set; } = new();
        public bool Auto { get; set; }
    }

    // Solo el switch del orden automático, sin regenerar reglas.
    public class MailOrdenAutoRequestDTO
    {
        public string Buzon { get; set; } = string.Empty;
        public bool Auto { get; set; }
    }

    public class MailEtiquetarRequestDTO
    {
        public string Buzon { get; set; } = string.Empty;
        /// <summary>
        /// Message ids within Buzon; an empty list gives nothing to label.
        /// </summary>
        public List<string> Ids { get; set; } = new();
        public string Etiqueta { get; set; } = string.Empty;
        /// <summary>
        /// True adds the label to the listed message ids, false takes it off; defaults to adding.
        /// </summary>
        public bool Poner { get; set; } = true;
    }

    public class MailEtiquetaDTO
    {
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// A key of MailOrdenReglas.Colores; MailOrdenReglas.Hex turns any other value into the
        /// grey fallback.
        /// </summary>
        public string Color { get; set; } = "preset0";
        public string Descripcion { get; set; }
    }

    // Qué hizo la app con la propuesta.
    public class MailOrdenarDTO : ResponseModelDTO
    {
        public int Remitentes { get; set; }
        public int Movidos { get; set; }
        public int Etiquetados { get; set; }
        /// <summary>
        /// Counts senders or messages that could not be processed, kept apart from Movidos and
        /// Etiquetados.
        /// </summary>
        public int Fallas { get; set; }
    }
}
