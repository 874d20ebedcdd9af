namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeResultado
{
    Listo = 0,
    Enviada = 1,
    Error = 2,
    Omitido = 3,
    Atendido = 4,
    Exitoso = 5,
    Parcial = 6,
    Ok = 7,
    Todo = 8,
    Problema = 9,
    Exito = 10,
    Omitidas = 11,
    Aviso = 12,
    ConProblema = 13,
    Hecho = 14,
    EnProceso = 15,
    Atencion = 16,
    OK = 17
}
