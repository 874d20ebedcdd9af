/*
 * One Sucursal row with its account data, state, last IP and date, coordinates, version bounds and
 * counters. UltFec is stored as a string rather than a DateTime, so any parsing is up to the
 * reader. MinVer and MaxVer are nullable and stay null when unset, and Latitud and Longitud
 * default to 0.
 */
namespace QuataTia.DTOs.CRM;

public class SucursalDTO
{
    public string Base { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public string Cuit { get; set; } = string.Empty;
    public bool Estado { get; set; }
    public string Lastip { get; set; } = string.Empty;
    public double Latitud { get; set; }
    public double Longitud { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string RazonSocial { get; set; } = string.Empty;
    public bool Test { get; set; }
    public string UltFec { get; set; } = string.Empty;
    public string? MinVer { get; set; }
    public string? MaxVer { get; set; }
    /// <summary>
    /// AccSem, AccMes and CantEquip are plain ints that default to 0, so they cannot distinguish a
    /// count of zero from a value that was never filled.
    /// </summary>
    public int AccSem { get; set; }
    public int AccMes { get; set; }
    public int CantEquip { get; set; }
}
