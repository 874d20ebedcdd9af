/*
 * Carries the weekly consolidated plan to its view: per-branch rows, column totals, two delivery
 * matrices and a summary by day and presentation, plus the request that closes a week. Every list,
 * dictionary and nested object except the nullable Semana starts initialised, so a new response
 * serialises with empty collections rather than nulls.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Planificacion;

public class ConsolidadoSucursalDTO
{
    public short Deposito { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Marca { get; set; } = string.Empty;
    public bool EsVirtual { get; set; }
    public bool Cargado { get; set; }
    public int MediasEnteras { get; set; }
    public int Cuarteado { get; set; }
    public int Costillar { get; set; }
    public int Pulpas { get; set; }
    public int CareConHueso { get; set; }
    public int CareSinHueso { get; set; }
    public int SubtotalMedias { get; set; }
    public int UnidadesStock { get; set; }
    /// <summary>
    /// Keyed by an int and empty by default; the indexer throws on a missing key, so use
    /// TryGetValue when a key may be absent.
    /// </summary>
    public Dictionary<int, int> MediasPorFaena { get; set; } = new();
}

public class ConsolidadoTotalesDTO
{
    public int MediasEnteras { get; set; }
    public int Cuarteado { get; set; }
    public int Costillar { get; set; }
    public int Pulpas { get; set; }
    public int CareConHueso { get; set; }
    public int CareSinHueso { get; set; }
    public int SubtotalMedias { get; set; }
    public int MediasBocasReales { get; set; }
    public int BocasCargadas { get; set; }
    public int BocasPendientes { get; set; }
}

public class ConsolidadoMatrizFilaDTO
{
    public short DiaEntrega { get; set; }
    public bool SemanaSiguiente { get; set; }
    public string Etiqueta { get; set; } = string.Empty;
    /// <summary>
    /// Maps a string key to a count for this row; Total is a separate field, so it holds whatever
    /// the producer set and is not summed here.
    /// </summary>
    public Dictionary<string, int> PorSucursal { get; set; } = new();
    public int Total { get; set; }
}

public class ConsolidadoMatrizDTO
{
    public string Familia { get; set; } = string.Empty;
    public string NombreFamilia { get; set; } = string.Empty;
    /// <summary>
    /// Sucursales gives the matrix's column list, while PorSucursal in each row is a dictionary
    /// that keeps no order of its own.
    /// </summary>
    public List<string> Sucursales { get; set; } = [];
    public List<ConsolidadoMatrizFilaDTO> Filas { get; set; } = [];
}

public class ConsolidadoResumenDiaDTO
{
    public short DiaEntrega { get; set; }
    public string Etiqueta { get; set; } = string.Empty;
    public string Presentacion { get; set; } = string.Empty;
    public string NombrePresentacion { get; set; } = string.Empty;
    public string Familia { get; set; } = string.Empty;
    public List<string> Sucursales { get; set; } = [];
    public int Cantidad { get; set; }
}

public class ConsolidadoResponseDTO : ResponseModelDTO
{
    public FaenaSemanaDTO? Semana { get; set; }
    public List<FaenaPlanificadaDTO> Faenas { get; set; } = [];
    public List<ConsolidadoSucursalDTO> Sucursales { get; set; } = [];
    public ConsolidadoTotalesDTO Totales { get; set; } = new();
    /// <summary>
    /// MatrizColgado and MatrizCajas are distinct instances of the same shape.
    /// </summary>
    public ConsolidadoMatrizDTO MatrizColgado { get; set; } = new();
    public ConsolidadoMatrizDTO MatrizCajas { get; set; } = new();
    public List<ConsolidadoResumenDiaDTO> ResumenDiaTipo { get; set; } = [];
}

/// <summary>
/// Semana is a plain int, and Obsolmedornes may be left null.
/// </summary>
public class ConsolidadoCerrarSemanaRequestDTO
{
    public int Semana { get; set; }
    public string? Obsolmedornes { get; set; }
}
