/*
 * Reports productivity over the Desde to Hasta range. It holds one row per key in Filas, a Total
 * summary, a daily series, an optional summary for the previous period and repeated shortages.
 * Each row carries its own ResumenEquipoBuhoDTO and an hourly series.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public class ProductividadEquiposBuhoDTO : ResponseModelDTO
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    /// <summary>
    /// Defaults to "equipo" when not set.
    /// </summary>
    public string Por { get; set; } = "equipo";
    public List<FilaProductividadBuhoDTO> Filas { get; set; } = new();
    public ResumenEquipoBuhoDTO Total { get; set; } = new();
    public List<DiaProductividadBuhoDTO> Dias { get; set; } = new();
    /// <summary>
    /// Nullable, unlike Total, so a missing comparison period stays null rather than all zeros.
    /// </summary>
    public ResumenEquipoBuhoDTO? Anterior { get; set; }
    /// <summary>
    /// A plain count, separate from Dias, so it need not equal the number of entries there.
    /// </summary>
    public int DiasConActividad { get; set; }
    public List<FaltanteRepetidoBuhoDTO> Faltantes { get; set; } = new();
}

public class FilaProductividadBuhoDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Detalle { get; set; }
    public List<string> Participantes { get; set; } = new();
    public ResumenEquipoBuhoDTO Resumen { get; set; } = new();
    public List<double> PorHora { get; set; } = new();
}

public class DiaProductividadBuhoDTO
{
    public DateTime Fecha { get; set; }
    public int Pedidos { get; set; }
    public int Lineas { get; set; }
    public decimal Unidades { get; set; }
    public double? LineasPorHora { get; set; }
}
