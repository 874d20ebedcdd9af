namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Account of a connected social network. Plataforma is a platform name that
    /// CrmCanalClave.Desde can turn into a channel key.
    /// </summary>
    public class CuentaZernioDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Plataforma { get; set; } = string.Empty;
        public string? Usuario { get; set; }
        public string? Nombre { get; set; }
    }

    /// <summary>
    /// Pedido para armar un ticket a partir del mail de un mensaje del correo comercial.
    /// </summary>
    public class TicketDesdeMailRequestDTO
    {
        public string Buzon { get; set; } = string.Empty;
        public string MensajeId { get; set; } = string.Empty;
        public string? Link { get; set; }
    }

    /// <summary>
    /// El número del ticket y si se creó en este momento o ya estaba.
    /// </summary>
    public class TicketDesdeMailResponseDTO
    {
        /// <summary>
        /// Creado false means the ticket already existed for that message, so repeating the same
        /// request gives back the same number.
        /// </summary>
        public int TicketNumero { get; set; }
        public bool Creado { get; set; }
        public string? Cliente { get; set; }
    }
}
