namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteTalonarioVinculoDTO
{
    public short Boca { get; set; }
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public string Letra { get; set; } = string.Empty;
    public bool Libre { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public short Numero { get; set; }
    public int Ultimit { get; set; }

    /// <summary>Last number issued from the book.</summary>
    public int UltimoNumero { get; set; }

    /// <summary>The book asks AFIP for a CAE.</summary>
    public bool ConCae { get; set; }
}
