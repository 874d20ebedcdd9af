using System;
using QuataTia.DTOs.Cuentas.ABM;

namespace SabioAPI.Interfaces;

/// <summary>
/// Fila de un lote de cuentas: clave, número interno, tipo, caso de uso y la acción
/// que se aplica sobre el detalle de la cuenta.
/// </summary>
public sealed record CuentaLoteFila(
    string Clave,
    int NumInt,
    short Tipo,
    string UseCase,
    Action<CuentaABMDetalleDTO> Aplicar);
