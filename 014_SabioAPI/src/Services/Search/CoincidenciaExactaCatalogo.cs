using System;
using System.Collections.Generic;
using System.Linq;
using Comunes.Models.Stock;

namespace SabioAPI.Services.Search;

/// <summary>
/// Marca el producto cuyo CODART coincide, caracter por caracter, con lo
/// que escribió el usuario. Es donde vive la diferencia con el buscador
/// anterior: allá había que reconstruir un SQL compuesto de a pedazos, y
/// una fila más (los depósitos) lo rompía. Acá la selección está fija en
/// el contrato del SP y se lee por nombre, de modo que una columna nueva
/// no desfasa nada.
///
/// El SP ya ordena el resultado para que la coincidencia caiga primera;
/// esto es el cinturón: la marca — no el orden — es el criterio de
/// descarga automática, así que por poco que cambie el SP el botón no se
/// activaría a remolque del orden.
///
/// Todo el ancho de tabla (010): el SP lo comparte Artículos, donde el
/// usuario tipea frases enteras. Cualquier espacio o ruido → sin marca.
/// </summary>
public static class CoincidenciaExactaCatalogo
{
    private const int LargoMinimo = 3;

    public static string Normalizar(string? texto)
        => string.IsNullOrEmpty(texto)
            ? string.Empty
            : new string(texto!.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static void Marcar(string? textoBuscado, IEnumerable<Producto> productos)
    {
        // Trims spaces and leading or trailing '+' marks, and then trims again so a value like " +
        // ABC " becomes "ABC".
        var buscado = (textoBuscado ?? string.Empty).Trim().Trim('+').Trim();

        // Any inner space means a phrase rather than a code, so no product is marked.
        if (buscado.Contains(' '))
            return;

        // Keeps only letters and digits in upper case, so "ab-12.3" and "AB123" both give "AB123".
        var clave = Normalizar(buscado);
        // Keys shorter than three characters after normalising, such as "A1", mark nothing,
        // because too many codes would match.
        if (clave.Length < LargoMinimo)
            return;

        // Every product is assigned true or false, so a mark left over from an earlier pass is
        // cleared.
        foreach (var producto in productos)
            producto.COINCIDENCIA_EXACTA = clave == Normalizar(producto.CODART);
    }
}
