namespace QuataTia.DTOs.Comprobantes;

// Identifica de donde viene un envío de mail, sea del comprobante abierto (Id 0) o de uno ya guardado
public class ComprobanteMailOrigenDTO
{
    // El comprobante; 0 cuando todavía no está guardado
    public int Id { get; set; }

    // Indica si el comprobante es contable
    public bool EsContable { get; set; }

    // El talonario del comprobante
    public short? IdTalonario { get; set; }
}

// Lo que se le envía al front para armar la pantalla de envío, con la plantilla del comprobante rellenada
public class ComprobanteMailBorradorDTO : DTOModels.ResponseModelDTO
{
    // El mail desde donde sale el mensaje
    public string MailCuenta { get; set; } = string.Empty;

    // El nombre de la cuenta
    public string NombreCuenta { get; set; } = string.Empty;

    // Asunto del mensaje
    public string Asunto { get; set; } = string.Empty;

    // El cuerpo del mensaje en el borrador
    public string Html { get; set; } = string.Empty;

    // El nombre del pdf adjunto al enviar
    public string NombreArchivo { get; set; } = string.Empty;

    // La empresa que figura en el texto del mensaje
    public string Empresa { get; set; } = string.Empty;

    // Los destinatarios precargados
    public List<ComprobanteMailRemitenteDTO> Remitentes { get; set; } = [];

    /// <summary>
    /// AgendaMail and CuentaConMail are flags sent to the front together with the draft; both stay
    /// false unless the server sets them.
    /// </summary>
    public bool AgendaMail { get; set; }

    /// <summary>
    /// Leaving CuentaConMail false gives the front no mail address to show for the account.
    /// </summary>
    public bool CuentaConMail { get; set; }

    // El mail de destino al que se redirigió, solo viene con valor cuando redirigió
    public string? RedirigidoA { get; set; }
}

// El resultado de generar el contra comprobante de un comprobante origen
public class ContraComprobanteResultadoDTO
{
    /// <summary>
    /// OrigenId and Cuenta identify the source voucher; OrigenTabla and OrigenEsContable say which
    /// set it was read from.
    /// </summary>
    public int OrigenId { get; set; }
    public int Cuenta { get; set; }
    /// <summary>
    /// Codigo is nullable but starts as empty, so the value is null only when it is set that way on
    /// purpose.
    /// </summary>
    public string? Codigo { get; set; } = string.Empty;
    public string DescriCorta { get; set; } = string.Empty;  //Dato a mostrar en mensaje
    public string ComproOrigen { get; set; } = string.Empty;  // Dato a mostrar en mensaje
    public string OrigenTabla { get; set; } = string.Empty;
    public bool OrigenEsContable { get; set; }

    /// <summary>
    /// DestinoEsContable can differ from OrigenEsContable, since the counter voucher may live in
    /// the other set.
    /// </summary>
    public bool DestinoEsContable { get; set; }

    /// <summary>
    /// AbrirPorRegla reports whether a rule decided to open the generated voucher on screen.
    /// </summary>
    public bool AbrirPorRegla { get; set; }

    // True si debe generarse de forma silenciosa
    public bool Silencioso { get; set; }

    // Identificación del comprobante generado o reutilizado
    public bool Generado { get; set; }
    /// <summary>
    /// IdGenerado and NrocomGenerado only mean something when Generado is true.
    /// </summary>
    public int IdGenerado { get; set; }
    public string? NrocomGenerado { get; set; }

    // Información agregada cuando el comprobante destino es fiscal
    public string? Cae { get; set; }

    // Detalle del error si no pudo generarse
    public string? Error { get; set; }
}

// Respuesta devuelta al enviar el mail
public class ComprobanteMailEnviadoDTO : DTOModels.ResponseModelDTO
{
    /// <summary>
    /// Text reporting the send result, shown to the user.
    /// </summary>
    public string Mensaje { get; set; } = string.Empty;
}
