/*
 * Header of one reparto, flattened with descriptive columns for its Estado, Vehiculo, Chofer,
 * Repartidor and Transporte codes.
 */
namespace QuataTia.DTOs.Repartos;

public class CabeceraRepartoDTO
{
    public int Numero { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Date and time arrive as separate DateTime and TimeSpan values; combine Fecha.Date with Hora
    /// for a full timestamp.
    /// </summary>
    public TimeSpan Hora { get; set; }
    public short Usuari { get; set; }
    public short Estado { get; set; }
    public string Nombre_Estado { get; set; }
    public int Transporte { get; set; }
    public short Vehiculo { get; set; }
    public short Chofer { get; set; }
    public short? Repartidor { get; set; }
    public string Observ { get; set; }
    public string Nombre_Repartidor { get; set; }

    public int Bultos { get; set; }
    public decimal Peso { get; set; }
    public decimal Volumen { get; set; }

    public string Patcha { get; set; }
    public string Patalo { get; set; }

    public string Descri_Vehiculo { get; set; }
    /// <summary>
    /// Vehiculo_Pestot and Vehiculo_Voltot are nullable decimals like Pestot and Voltot on
    /// FiltroVehiculoOpcionDTO, so missing values stay null, not 0.
    /// </summary>
    public decimal? Vehiculo_Pestot { get; set; }
    public decimal? Vehiculo_Voltot { get; set; }

    public string Nombre_Chofer { get; set; }
    public string Dni_Chofer { get; set; }

    public string Nombre_Transporte { get; set; }
    public string Telefono_Transporte { get; set; }
}
