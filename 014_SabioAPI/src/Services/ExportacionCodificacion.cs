using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services;

/// <summary>
/// Conversión de las opciones de codificación del modal de exportación
/// (<see cref="CodificacionesDeTexto"/>) a las codificaciones que maneja .NET. Compartida
/// por todos los endpoints de exportación del TPV, para que los archivos generados desde
/// ventas, clientes, productos y cupos respondan igual.
/// </summary>
public static class ExportacionCodificacion
{
    /// <summary>
    /// Codificación que representa el valor provisto por el modal
    /// (<see cref="CodificacionesDeTexto"/>). Si es <see langword="null"/> o no se
    /// reconoce, se usa <c>ASCII</c>. Para los formatos binarios la codificación se ignora.
    /// </summary>
    public static System.Text.Encoding De(string? valor)
    {
        return CodificacionesDeTexto.Normalizar(valor) switch
        {
            "UTF-8" => (System.Text.Encoding)new System.Text.UTF8Encoding(false),
            "UTF-8-BOM" => new System.Text.UTF8Encoding(true),
            "ISO-8859-1" => System.Text.Encoding.Latin1,
            // Windows-1252 no existe en .NET si antes no se registra CodePagesEncodingProvider.
            "WINDOWS-1252" => System.Text.Encoding.GetEncoding(1252),
            _ => System.Text.Encoding.ASCII,
        };
    }

    /// <summary>
    /// Codifica <paramref name="texto"/> según la elección del modal y antepone el
    /// preámbulo (BOM) cuando corresponde, de modo que la marca quede al inicio del
    /// archivo — no en medio de cada línea.
    /// </summary>
    public static byte[] Bytes(string texto, string? valor)
    {
        System.Text.Encoding encoding = De(valor);
        // Empty for every option except UTF-8-BOM, so the output then holds only the content.
        byte[] preambulo = encoding.GetPreamble();
        byte[] contenido = encoding.GetBytes(texto);

        int offset = 0;
        // Sized exactly: for "ab" with UTF-8-BOM it is 3 + 2 = 5 bytes.
        byte[] salida = new byte[preambulo.Length + contenido.Length];
        System.ReadOnlySpan<byte> bytesPreambulo = preambulo;
        bytesPreambulo.CopyTo(new System.Span<byte>(salida).Slice(offset, bytesPreambulo.Length));
        offset += bytesPreambulo.Length;
        System.ReadOnlySpan<byte> bytesContenido = contenido;
        bytesContenido.CopyTo(new System.Span<byte>(salida).Slice(offset, bytesContenido.Length));
        offset += bytesContenido.Length;
        return salida;
    }

    /// <summary>
    /// Inversa de <see cref="Bytes"/>: decodifica el archivo con la codificación indicada
    /// y quita los <c>U+FEFF</c> que hayan quedado al inicio del texto.
    /// </summary>
    public static string Leer(byte[] contenido, string? valor)
    {
        // GetString keeps a leading BOM as U+FEFF, so it is stripped here; repeated marks at the
        // start are all removed.
        return De(valor).GetString(contenido).TrimStart('\uFEFF');
    }
}
