namespace QuataTia.DTOs.EstilosImpresion;

public class EstiloImpresionLookupItemDTO
{
}
