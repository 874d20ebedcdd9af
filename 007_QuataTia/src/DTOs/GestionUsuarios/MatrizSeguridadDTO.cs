/*
 * Describes a permission tree for one Numero and Tipo: the matrix holds branches named by Padre,
 * each branch holds nodes, and each node holds its child permissions in Hijos. Nodes and leaves
 * both carry Habili, Codigo, Descri and CodRam, and every string starts empty.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public sealed class MatrizSeguridadDTO
{
    public short Numero { get; set; }
    public string Tipo { get; set; } = "";
    public List<RamaMatrizDTO> Ramas { get; set; } = [];
}

public sealed class RamaMatrizDTO
{
    public string Padre { get; set; } = "";
    public List<NodoMatrizDTO> Nodos { get; set; } = [];
}

public sealed class NodoMatrizDTO
{
    public bool Habili { get; set; }
    public string Label { get; set; } = "";
    public string Nodo { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Descri { get; set; } = "";
    public string CodRam { get; set; } = "";
    public List<PermisoMatrizDTO> Hijos { get; set; } = [];
}

public sealed class PermisoMatrizDTO
{
    public bool Habili { get; set; }
    public string Codigo { get; set; } = "";
    public string Descri { get; set; } = "";
    public string CodRam { get; set; } = "";
}
