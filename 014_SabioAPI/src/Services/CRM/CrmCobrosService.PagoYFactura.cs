/*
 * Defines immutable records for an accredited payment and a recorded invoice; a payment without
 * Operacion is treated as a Mercado Pago order, and one with Operacion as a transfer.
 */
using QuataTia.DTOs.CRM;
using System;

namespace SabioAPI.Services.CRM;

public sealed record CrmPagoAcreditado(
    string Id,
    int Venta,
    decimal Importe,
    DateTime Fecha,
    string? Operacion = null,
    short? Banco = null
)
{
    public string Medio => Operacion is null ? $"orden {Id} de Mercado Pago" : $"transferencia {Operacion}";
    /// <summary>
    /// An explicit Banco wins; otherwise Mercado Pago payments use reglas.CuentaBancaria and
    /// transfers use reglas.CuentaTransferencias.
    /// </summary>
    public short? BancoDe(CrmCobrosReglasDTO reglas) => Banco ?? (Operacion is null ? reglas.CuentaBancaria : reglas.CuentaTransferencias);
}

public sealed record CrmFacturaGrabada(
    string Factura,
    int? Asiento,
    string? Problema,
    string? Cae = null,
    string? Recibo = null,
    string? AvisoCobro = null,
    bool YaEstaba = false
);
