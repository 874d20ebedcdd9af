namespace QuataTia.DTOs.Mail
{
    /// <summary>Consulta de supresiones: las direcciones de un envío (tal como se mandan), de una sola vez.</summary>
    public class FenriTecSupresionConsultaDTO
    {
        /// <summary>
        /// Starts empty rather than null; an empty list asks about no addresses.
        /// </summary>
        public List<string> Mails { get; set; } = new List<string>();
    }

    /// <summary>
    /// Solo las direcciones que ZalraTia NO envía actualmente — por cualquier tabla de supresión (rebote duro o
    /// marca manual de ZalraTia), del tipo que sea, sin importar quién fue la empresa ni cuándo. El motivo viaja
    /// para que la empresa lo grabe como quiera registrar el rechazo.
    /// </summary>
    public class FenriTecSupresionRespuestaDTO
    {
        public bool Success { get; set; }

        /// <summary>
        /// Starts empty rather than null, so an answer with no suppressed addresses still has a
        /// list.
        /// </summary>
        public List<FenriTecSuprimidoDTO> Suprimidos { get; set; } = new List<FenriTecSuprimidoDTO>();
    }

    /// <summary>Una dirección suprimida, con el tipo y el motivo de la supresión.</summary>
    public class FenriTecSuprimidoDTO
    {
        public string Mail { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string? Motivo { get; set; }
        /// <summary>
        /// Nullable: a suppression may not be tied to any company.
        /// </summary>
        public string? Empresa { get; set; }
        /// <summary>
        /// Non-nullable, so it always carries a value; left unset it defaults to DateTime.MinValue.
        /// </summary>
        public DateTime Cuando { get; set; }
    }
}
