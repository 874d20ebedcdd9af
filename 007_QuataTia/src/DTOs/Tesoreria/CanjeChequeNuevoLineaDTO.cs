namespace QuataTia.DTOs.Tesoreria;

/// <summary>Cheque de tercero ingresado en el canje (payload tipado).</summary>
public class CanjeChequeNuevoLineaDTO
{
    /// <summary>
    /// Bank number of the incoming cheque, kept as a short to match the other bank codes in these
    /// contracts.
    /// </summary>
    public short NumBan { get; set; }

    public int Numero { get; set; }

    public DateTime Fecha { get; set; }

    public DateTime Fecven { get; set; }

    public short NumMon { get; set; }

    public decimal Monto { get; set; }

    /// <summary>Serán "no a la orden" (NoALaOrden).</summary>
    public bool Noalao { get; set; }

    /// <summary>Será para un documento de débito (Docume).</summary>
    public bool Docume { get; set; }

    public string Titula { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a deserialized line that omits this field is treated as a third-party
    /// cheque.
    /// </summary>
    public bool Tercer { get; set; } = true;
}
