namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// La copia local del código del producto que leen las herramientas <c>codigo_*</c>: la copia
/// (o null mientras no hay una), el estado para contárselo al agente cuando falta, y el mapa de
/// qué hay en ella.
/// </summary>
public interface ICodigoFuente
{
    CopiaDeCodigo? Copia { get; }

    string Estado { get; }

    string Mapa { get; }
}
