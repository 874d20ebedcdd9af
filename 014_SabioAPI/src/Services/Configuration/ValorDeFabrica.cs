using Newtonsoft.Json.Linq;

namespace SabioAPI.Services.Configuration;

/// <summary>
/// Un valor que vuelve a su archivo: el que tenía antes y el que tiene
/// ahora, para armar el parche del cambio.
/// </summary>
/// <param name="Archivo">Archivo de fábrica al que hay que volver.</param>
/// <param name="Ruta">Ruta dentro de él.</param>
/// <param name="Viejo">El valor justo antes de la edición.</param>
/// <param name="Nuevo">El valor tras la edición.</param>
/// <param name="SoloSiFalta">Condición opcional para aplicarlo, o nada.</param>
public sealed record ValorDeFabrica(
    string Archivo,
    string Ruta,
    JToken Viejo,
    JToken Nuevo,
    string SoloSiFalta = null);
