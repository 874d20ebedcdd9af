namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Lo que vuelve de la autorización: la pantalla solo muestra esto; las credenciales quedan
    /// del lado del servidor y no vuelven. <paramref name="Reenviar"/>, cuando viene, es
    /// adónde se redirige.
    /// </summary>
    public sealed record TiendanubeVuelta(
        bool Ok,
        string Mensaje,
        string Volver,
        string? Reenviar = null,
        string? Conexion = null);
}
