namespace QuataTia.DTOs.Balanza;

public class PesajeResponse
{
    public PesajeDTO Pesaje { get; set; }
}
