using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Control de las publicaciones: las reglas, la vinculacion y las acciones.
/// </summary>
public interface IMercadoLibrePublicacionesService
{
    /// <summary>Los ajustes de las publicaciones.</summary>
    Task<MercadoLibreAjustesDTO> AjustesAsync(CancellationToken ct = default);

    /// <summary>
    /// Guarda las reglas y devuelve los ajustes.
    /// </summary>
    Task<MercadoLibreAjustesDTO> GuardarAjustesAsync(MercadoLibreReglasDTO reglas,
        CancellationToken ct = default);

    /// <summary>
    /// Las publicaciones; finalizadas trae las que se cerraron.
    /// </summary>
    Task<MercadoLibrePublicacionesDTO> PublicacionesAsync(bool finalizadas,
        CancellationToken ct = default);

    /// <summary>
    /// Lee la cuenta de MercadoLibre de la conexion.
    /// </summary>
    Task<MercadoLibreResultadoDTO> LeerCuentaAsync(CancellationToken ct = default);

    /// <summary>Lo que se puede vincular y lo que no.</summary>
    Task<MercadoLibreVincularDTO> PropuestasAsync(CancellationToken ct = default);

    /// <summary>
    /// Vincula las publicaciones elegidas.
    /// </summary>
    Task<MercadoLibreResultadoDTO> VincularAsync(MercadoLibreVincularRequestDTO pedido,
        CancellationToken ct = default);

    /// <summary>Una accion sobre una publicacion.</summary>
    Task<MercadoLibreResultadoDTO> AccionAsync(MercadoLibreAccionRequestDTO pedido,
        CancellationToken ct = default);

    /// <summary>Concilia las publicaciones.</summary>
    Task<MercadoLibreResultadoDTO> ConciliarAsync(CancellationToken ct = default);

    /// <summary>Una accion sobre varias publicaciones en un comando.</summary>
    MercadoLibreResultadoDTO Masivo(MercadoLibreMasivoRequestDTO pedido);

    /// <summary>Simula los precios. No escribe nada.</summary>
    Task<MercadoLibrePreciosSimuladosDTO> SimularPreciosAsync(
        MercadoLibreSimularPreciosRequestDTO pedido, CancellationToken ct = default);
}
