/*
 * Holds the answers a landing visitor submits in the diagnostic form, and the result sent back,
 * which adds a ticket number to the shared response base.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM
{
    /// <summary>Diagnóstico que completa el visitante del landing.</summary>
    public class LandingDiagnosticoDTO
    {
        public string? Rubro { get; set; }
        public string? Personas { get; set; }
        public string? Deposito { get; set; }
        /// <summary>
        /// The multi-choice answers start as empty lists rather than null.
        /// </summary>
        public List<string> Canales { get; set; } = new();
        public string? Hoy { get; set; }
        public List<string> Sacarse { get; set; } = new();
        public string? Nombre { get; set; }
        public string? Empresa { get; set; }
        public string? Web { get; set; }
        public string? Preferencia { get; set; }
        public string? Contacto { get; set; }
        public string? Sitio { get; set; }
    }

    public class LandingDiagnosticoResultadoDTO : ResponseModelDTO
    {
        public int TicketNumero { get; set; }
    }
}
