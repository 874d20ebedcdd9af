namespace QuataTia.DTOs.CobrosPagos;

public class ImagenAdjuntaDTO
{
}
