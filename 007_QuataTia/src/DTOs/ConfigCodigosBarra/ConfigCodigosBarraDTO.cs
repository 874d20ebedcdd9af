namespace QuataTia.DTOs.ConfigCodigosBarra;

/// <summary>
/// DTO para representar una configuración de código de barras del sistema Sabio.
/// Carga toda la tabla TT_CONFIG_BARRA.
/// </summary>
public class ConfigCodigosBarraDTO
{
    /// <summary>
    /// Código secuencial que identifica la configuración.
    /// </summary>
    public int NUMERO { get; set; }

    /// <summary>
    /// Nombre de la configuración.
    /// </summary>
    public string? NOMBRE { get; set; }

    /// <summary>
    /// Descripción de la configuración.
    /// </summary>
    public string? DESCRI { get; set; }

    /// <summary>
    /// Largo total del código de barras.
    /// </summary>
    public int LARTOT { get; set; }

    /// <summary>
    /// Indica si el código de barras es pesable.
    /// </summary>
    public short PESABLE { get; set; }

    /// <summary>
    /// Indica si el código de barras repite.
    /// </summary>
    public short REPITE { get; set; }

    /// <summary>
    /// Posición de inicio del código de ubicación.
    /// </summary>
    public int UBICOD { get; set; }

    /// <summary>
    /// Largo del código de ubicación.
    /// </summary>
    public int LARCOD { get; set; }

    /// <summary>
    /// Posición de inicio del código de peso.
    /// </summary>
    public int UBIPES { get; set; }

    /// <summary>
    /// Largo del código de peso.
    /// </summary>
    public int LARPES { get; set; }

    /// <summary>
    /// Posición de inicio del campo empresa contable.
    /// </summary>
    public int EMPCON { get; set; }

    /// <summary>
    /// Cantidad de decimales.
    /// </summary>
    public int DECIMALS { get; set; }

    /// <summary>
    /// Indica si el código representa un pack.
    /// </summary>
    public short? ESPACK { get; set; } = 0;

    /// <summary>
    /// Código de la empresa a la que pertenece la configuración.
    /// </summary>
    public short EMPRESA { get; set; }
}
