namespace QuataTia.DTOs.Cuentas.ABM;

/// <summary>Una condición frente al IVA (tabla REGIVA) para el alta rápida de una cuenta.</summary>
public class CuentaAltaRapidaRegIvaDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public short CodigoAfip { get; set; }
    public short IdentiPorDefecto { get; set; }
}
