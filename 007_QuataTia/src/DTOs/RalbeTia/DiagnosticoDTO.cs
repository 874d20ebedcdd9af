namespace QuataTia.DTOs.RalbeTia;

/// <summary>Una corrida del diagnóstico general de la base.</summary>
public sealed class DiagnosticoResultadoDTO
{
    public string Alias { get; set; } = "";

    public string Titulo { get; set; } = "";

    public List<DiagnosticoHallazgoDTO> Hallazgos { get; set; } = new();

    public List<string> Detalle { get; set; } = new();
}

public sealed class DiagnosticoHallazgoDTO
{
    /// <summary>
    /// Severity as a string; starts at "aviso".
    /// </summary>
    public string Nivel { get; set; } = "aviso";

    /// <summary>Código del arreglo que el módulo de Configuración sabe aplicar.</summary>
    public string Arreglo { get; set; }

    public string Tema { get; set; } = "";

    public string Texto { get; set; } = "";
}
