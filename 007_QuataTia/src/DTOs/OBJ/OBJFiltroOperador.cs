/*
 * Filter operators numbered 0 to 11. Igual is zero, so an unset operator reads as Igual.
 */
namespace QuataTia.DTOs.OBJ;

public enum OBJFiltroOperador
{
    Igual = 0,
    Distinto = 1,
    Contiene = 2,
    EmpiezaCon = 3,
    TerminaCon = 4,
    MayorQue = 5,
    MayorOIgualQue = 6,
    MenorQue = 7,
    MenorOIgualQue = 8,
    Entre = 9,
    Vacio = 10,
    NoVacio = 11
}
