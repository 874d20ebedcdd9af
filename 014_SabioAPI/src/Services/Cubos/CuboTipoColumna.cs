/*
 * Five column kinds; Texto is value zero, so an unassigned value defaults to Texto.
 */
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.Cubos;
using System.Text.Json;

namespace SabioAPI.Services.Cubos;

public enum CuboTipoColumna
{
    Texto,
    Entero,
    Numero,
    Fecha,
    Boolean
}
