/*
 * Own-check permissions for modify and recover, plus a ContaPresu flag.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequesPropiosPermisosDTO
{
    public bool ContaPresu { get; set; }
    public bool Modificar { get; set; }
    public bool Recuperar { get; set; }
}
