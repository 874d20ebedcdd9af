using System.Globalization;
using System.Text;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que comparten las herramientas del comercial y del Planner: llevar lo que escribió el
/// usuario a una de las opciones (por número o por nombre) y encontrar la cuenta del cliente.
/// </summary>
public static class CrmComercialToolComun
{
    /// <summary>Minúsculas, sin tildes y con un solo espacio entre palabras; null es "".</summary>
    public static string Normalizar(string? texto)
    {
        var descompuesto = (texto ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (char c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return string.Join(' ', sb.ToString().Normalize(NormalizationForm.FormC)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Las opciones para mostrarle al usuario: «Nombre (número)», separadas por coma.</summary>
    public static string Opciones(IEnumerable<(int Numero, string Nombre)> opciones)
        => string.Join(", ", opciones.Select(o => $"{o.Nombre} ({o.Numero})"));

    /// <summary>
    /// La opción que nombra <paramref name="texto"/>: vacío no elige nada (sin error); un número
    /// (con o sin #) que esté entre las opciones; el nombre igual; o el único que lo contiene.
    /// Si no hay ninguna o hay varias, el error dice cuáles hay.
    /// </summary>
    public static (int? Numero, string? Error) Resolver(string campo, string? texto, IEnumerable<(int Numero, string Nombre)> opciones)
    {
        var lista = opciones.ToList();
        if (string.IsNullOrWhiteSpace(texto))
            return (null, null);
        var pedido = texto.Trim();
        if (int.TryParse(pedido.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero)
            && lista.Any(o => o.Numero == numero))
            return (numero, null);

        var buscado = Normalizar(pedido);
        var iguales = lista.Where(o => Normalizar(o.Nombre) == buscado).ToList();
        if (iguales.Count == 1)
            return (iguales[0].Numero, null);
        var parecidos = iguales.Count > 1 ? iguales : lista.Where(o => Normalizar(o.Nombre).Contains(buscado)).ToList();
        if (parecidos.Count == 1)
            return (parecidos[0].Numero, null);
        if (parecidos.Count > 1)
            return (null, $"«{pedido}» puede ser más de un {campo}: {Opciones(parecidos)}. Preguntale cuál.");
        return (null, $"No hay {campo} «{pedido}». Opciones: {Opciones(lista)}.");
    }

    /// <summary>
    /// La cuenta del cliente que nombra <paramref name="cliente"/> (número, nombre o CUIT), buscada
    /// como en el buscador del comercial. Si no aparece o hay varias, el error lo dice.
    /// </summary>
    public static async Task<(int Cuenta, string Nombre, string? Error)> CuentaAsync(
        ICrmComercialService comercial, string alias, string cliente, CancellationToken ct = default)
    {
        var pedido = (cliente ?? string.Empty).Trim();
        if (pedido.Length == 0)
            return (0, string.Empty, "Falta el cliente. Preguntale de qué cliente es.");

        var cuentas = await comercial.BuscarCuentasAsync(alias, pedido, ct);
        if (int.TryParse(pedido.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero)
            && cuentas.FirstOrDefault(c => c.Numint == numero) is { } porNumero)
            return (porNumero.Numint, porNumero.Nombre, null);
        if (cuentas.Count == 0)
            return (0, string.Empty, $"No encontré ningún cliente «{pedido}».");

        var buscado = Normalizar(pedido);
        var iguales = cuentas.Where(c => Normalizar(c.Nombre) == buscado).ToList();
        var elegidas = iguales.Count > 0 ? iguales : cuentas;
        if (elegidas.Count == 1)
            return (elegidas[0].Numint, elegidas[0].Nombre, null);
        return (0, string.Empty, $"Hay varios clientes «{pedido}»: "
            + string.Join(", ", elegidas.Take(8).Select(c => $"{c.Nombre} ({c.Numint})")) + ". Preguntale cuál.");
    }
}
