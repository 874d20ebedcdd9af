namespace SabioAPI.Services;

/// <summary>
/// Conversiones de los campos lógicos que AUTOASIENTO guarda como texto "1"/"0" (DEBE, HABER).
/// </summary>
public static class Comun
{
    /// <summary>"1" (o cualquier número distinto de cero) es verdadero; vacío, null o "0" es falso.</summary>
    public static bool BuleanoCer(string? valor)
        => int.TryParse(valor?.Trim(), out var n) && n != 0;

    /// <summary>Verdadero se guarda "1" y falso "0".</summary>
    public static string BuleenoCer(bool valor) => valor ? "1" : "0";

    /// <summary>
    /// Parte una clave de búsqueda de comportamientos (COMPROBANTES.COMPOR, texto "KEY=VAL;KEY2")
    /// en sus entradas, como ComportamientoCatalog.Partir. Con <paramref name="soloClaves"/> deja
    /// de cada entrada solo la clave (lo que va antes del '=').
    /// </summary>
    public static IEnumerable<string> SplitComprobEncriptado(string? clave, bool soloClaves)
    {
        IEnumerable<string> entradas = QuataTia.Tools.ComportamientoCatalog.Partir(clave);
        return soloClaves ? entradas.Select(e => e.Split('=', 2)[0].Trim()) : entradas;
    }
}
