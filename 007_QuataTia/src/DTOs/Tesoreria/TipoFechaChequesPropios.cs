namespace QuataTia.DTOs.Tesoreria;

/// <summary>Fecha por la que filtra la consulta de cheques propios (ChequesPropiosFiltrosDTO.TipoFecha); cualquier otro valor filtra por la fecha del movimiento.</summary>
public enum TipoFechaChequesPropios
{
    Vencimiento = 1,
    Confeccion = 2,
}
