namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>Por dónde llegó el turno en curso (uno por turno, scoped): las tools que dejan
/// algo para revisar en la mesa saben así si el que habla está por WhatsApp y no la ve.</summary>
public sealed class SelrovikCanalTurno
{
    /// <summary>El turno lo pidió un mensaje de WhatsApp.</summary>
    public bool WhatsApp { get; set; }
}
