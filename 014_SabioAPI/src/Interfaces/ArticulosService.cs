/*
 * Two positional records for article data; ArticuloLoteFila also carries Aplicar, a delegate that
 * receives an ArticuloABMFichaDTO.
 */
using QuataTia.DTOs.Articulos;

namespace SabioAPI.Interfaces;

public sealed record ArticuloLoteFila(string Codigo, string Modelo, Action<ArticuloABMFichaDTO> Aplicar);

public record ArticuloPublicoDTO(string CodArt, string Descri, string NomMar, string NomRub, int NumeroImagen, long ImagenSize);
