/*
 * Contract that returns article stock data for one given position.
 */
using QuataTia.DTOs.StockArticulos;

namespace SabioAPI.Interfaces;

public interface IStockArticulosService
{
    Task<ObtenerStockArticulosResponseDTO> ConsultarArticulosXPosicionAsync(string posicion);
}
