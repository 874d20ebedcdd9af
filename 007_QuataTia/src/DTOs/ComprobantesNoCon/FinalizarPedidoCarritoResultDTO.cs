/*
 * Reports the outcome of finishing a cart order. It holds a Numint and a list of per-article
 * quantity adjustments for stock, each pairing the requested amount with the amount written.
 * HuboAjustes is true as soon as Ajustes holds one entry.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.ComprobantesNoCon;

public class FinalizarPedidoCarritoResultDTO : ResponseModelDTO
{
    public int Numint { get; set; }
    public List<AjusteCantidadPorStockDTO> Ajustes { get; set; } = new();

    public bool HuboAjustes => Ajustes.Count > 0;
}

public class AjusteCantidadPorStockDTO
{
    public string CodigoArticulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public int CantidadSolicitada { get; set; }
    public int CantidadGrabada { get; set; }
}
