namespace QuataTia.DTOs.Docs;

/// <summary>
/// Un módulo de la documentación (Selrovik, Ventas, Compras, Stock, Contabilidad…): lo que muestran
/// la página y el catálogo de Selrovik, para que la ayuda sea tan completa como el manual.
/// Cada pantalla pertenece a uno.
/// </summary>
public sealed record DocsModulo(
    string Id,
    string Nombre,
    string Descripcion,
    string Icono,
    string? Producto = null,
    string? Grupo = null)
{
    /// <summary>Nombre que se muestra: con el grupo adelante cuando lo hay.</summary>
    public string NombreConGrupo => Grupo is null ? Nombre : $"{Grupo} · {Nombre}";
}
