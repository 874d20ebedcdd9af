/*
 * Result codes from 0 to 18. Ok and OK are separate members that differ only in case, so any match
 * by name must be case-sensitive to tell them apart.
 */
namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreResultado
{
    Ok = 0,
    Error = 1,
    Info = 2,
    Exitoso = 3,
    Listo = 4,
    Log = 5,
    OK = 6,
    Problema = 7,
    Hecho = 8,
    Reintentar = 9,
    Avisa = 10,
    Aviso = 11,
    Falla = 12,
    Reintenta = 13,
    SinCambios = 14,
    Atencion = 15,
    Aplicado = 16,
    Bloqueado = 17,
    ConError = 18
}
