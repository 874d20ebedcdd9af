namespace QuataTia.DTOs.Consola.Estructura;

public enum EstructuraCategoria
{
    Dominio = 0,
    Tabla = 1,
    Columna = 2,
    PrimaryKey = 3,
    ForeignKey = 4,
    UniqueKey = 5,
    Indice = 6,
    Generador = 7,
    Funcion = 8,
    Vista = 9,
    Procedimiento = 10,
    Excepcion = 11,
    // 2.63.7: los triggers aparecieron como bucle infinito — el intento de migrar fallaba, se
    // "arreglaba" con CREATE OR ALTER (el mismo SQL) y el ciclo repetía. Con esta entidad se
    // comparan y cierran como el resto.
    Trigger = 12
}

public enum EstructuraAccion
{
    Crear = 0,
    Modificar = 1
}

public enum EstructuraNivel
{
    Info = 0,
    Falta = 1,
    Alerta = 2,
    Advertencia = 3,
    Error = 4
}

public enum EstructuraEventoTipo
{
    Progreso = 0,
    Diferencia = 1,
    Fin = 2,
    Error = 3
}
