using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace SabioAPI.RalbeTia.Memoria;

/// <summary>De la sesión del pedido, lo que la memoria necesita para ubicar las notas propias.</summary>
public static class MemoriaSesion
{
    /// <summary>
    /// El número interno del usuario, del claim "UserId" que pone el núcleo; <c>0</c> sin pedido, sin claim o si
    /// no es un número (la memoria no guarda notas personales para el 0).
    /// </summary>
    public static int Numero(IHttpContextAccessor http)
        => int.TryParse(http?.HttpContext?.User?.FindFirst("UserId")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero)
            ? numero
            : 0;
}
