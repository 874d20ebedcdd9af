namespace SabioAPI.RalbeTia;

/// <summary>
/// Una tarjeta del canvas que alguien acaba de modelar y todavia nadie le ha guardado:
/// vive del lado del navegador. El navegador nos la manda en el pedido del
/// plan para que <see cref="PlanIAComposer"/> la vea como a las guardadas y le arme su plan.
/// </summary>
public sealed record TarjetaPorGrabar(
    string Tipo,
    string Id,
    int Revision,
    int Cantidad,
    string Descripcion);
