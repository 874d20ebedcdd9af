/*
 * Carries permission grants as flat Codigo and Habili pairs under one Numero for saving, and a
 * text search over permissions that returns matching codes, limited by TopK, which defaults to
 * 200.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public sealed class PermisoMatrizLineaDTO
{
    public bool Habili { get; set; }
    public string Codigo { get; set; } = "";
}

public sealed class GrabarPermisosMatrizDTO
{
    public short Numero { get; set; }
    public List<PermisoMatrizLineaDTO> Items { get; set; } = [];
}

public sealed class BuscarPermisosMatrizRequestDTO
{
    public string Query { get; set; } = "";
    public int TopK { get; set; } = 200;
}

public sealed class BuscarPermisosMatrizResponseDTO
{
    public List<string> Codigos { get; set; } = [];
}
