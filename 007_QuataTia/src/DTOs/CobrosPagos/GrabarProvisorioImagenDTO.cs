namespace QuataTia.DTOs.CobrosPagos;

public class GrabarProvisorioImagenDTO
{
}
