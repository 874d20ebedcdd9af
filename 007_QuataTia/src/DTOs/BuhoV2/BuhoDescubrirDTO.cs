namespace QuataTia.DTOs.BuhoV2;

public class BuhoDescubrirDTO
{
    /// <summary>
    /// Producto and Version have defaults, so a payload that omits them still reads as MelvaZa,
    /// version 1.
    /// </summary>
    public string Producto { get; set; } = "MelvaZa";

    public int Version { get; set; } = 1;

    public List<EmpresaBuhoDTO> Empresas { get; set; } = new();
}

public class EmpresaBuhoDTO
{
    public string Alias { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;
}
