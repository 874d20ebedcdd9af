/*
 * Summarizes a cart as article codes with integer quantities, alongside the shared response
 * fields.
 */
using QuataTia.DTOs.DTOModels;



namespace QuataTia.DTOs.ComprobantesNoCon;



public class CarritoResumenDTO : ResponseModelDTO

{

    public List<CarritoResumenLineaDTO> Lineas { get; set; } = new List<CarritoResumenLineaDTO>();

}



public class CarritoResumenLineaDTO

{

    public string CodArt { get; set; } = string.Empty;

    public int Cantidad { get; set; }

}
