namespace QuataTia.DTOs.Balanza;

public class GrabarPesajeResponse
{
    public PesajeDTO Pesaje { get; set; }
}
