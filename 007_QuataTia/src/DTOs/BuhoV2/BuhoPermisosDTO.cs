/*
 * Three independent boolean permission flags, each false unless set.
 */
namespace QuataTia.DTOs.BuhoV2;

/// <summary>Permisos del operario.</summary>
public class BuhoPermisosDTO
{
    public bool Articulos { get; set; }
    public bool Fotos { get; set; }
    public bool Supervisor { get; set; }
}
