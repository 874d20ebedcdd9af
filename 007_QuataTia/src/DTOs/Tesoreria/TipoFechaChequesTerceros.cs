namespace QuataTia.DTOs.Tesoreria;

/// <summary>Fecha por la que filtra la consulta de cheques de terceros (ChequesTercerosFiltrosDTO.TipoFecha); cualquier otro valor filtra por la fecha del movimiento.</summary>
public enum TipoFechaChequesTerceros
{
    Vencimiento = 1,
    Confeccion = 2,
    Estado = 3,
}
