namespace QuataTia.DTOs.Balanza;

public class PesajesPendientesResponse
{
}
