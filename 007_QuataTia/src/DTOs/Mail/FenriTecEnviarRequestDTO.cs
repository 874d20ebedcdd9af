using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Mail
{
    /// <summary>
    /// Un adjunto: el binario va en base64 dentro del JSON (en JSON no hay binario crudo); este tipo vive solo en
    /// tránsito por el servicio de mail — al grabarse la empresa en el buzón es un ERP_MAIL_ADJUNTO por cada uno.
    /// </summary>
    public class FenriTecAdjuntoDTO
    {
        public string Nombre { get; set; } = "";
        public string? ContentType { get; set; }
        /// <summary>
        /// Empty by default; an attachment is sent only with the content already encoded.
        /// </summary>
        public string ContenidoBase64 { get; set; } = "";
    }

    /// <summary>Envía un mail en nombre de una empresa contra el mailmaster de ZalraTia.</summary>
    public class FenriTecEnviarRequestDTO
    {
        public string Para { get; set; } = "";
        public string? Cc { get; set; }
        public string? Cco { get; set; }
        public string Asunto { get; set; } = "";
        public string Cuerpo { get; set; } = "";
        public bool EsHtml { get; set; }
        /// <summary>Responder irá a esta dirección (el buzón del cliente o del operador que lo manda).</summary>
        public string ReplyTo { get; set; } = "";
        public string? FromName { get; set; }
        public string? Cuit { get; set; }
        /// <summary>Cuenta de la empresa (CtaNumero) — se manda porque también guarda una copia en el buzón de la
        /// empresa, no solo en el propio.</summary>
        public string? Empresa { get; set; }
        /// <summary>Adjuntos en base64 — para comprobantes de compra (LOG_INVF) y similares de aquí a chico.</summary>
        public List<FenriTecAdjuntoDTO>? Adjuntos { get; set; }
    }

    /// <summary>
    /// Success and Mensaje are always present; Error is nullable.
    /// </summary>
    public class FenriTecEnviarResponseDTO
    {
        public bool Success { get; set; }
        public string Mensaje { get; set; } = "";
        /// <summary>
        /// Direcciones del envío que ZalraTia NO envía (históricamente, por un rebote duro anterior) y que ya se
        /// grabaron como rechazadas en el buzón de la empresa — sin fallar el envío de las demás. Null si no hubo.
        /// </summary>
        public List<FenriTecSuprimidoDTO>? Suprimidos { get; set; }
        public ErrorModelDTO? Error { get; set; }
    }
}
