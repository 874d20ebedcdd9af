namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Una persona hallada por la pista del diagnóstico de usuarios: qué es (interno, cliente,
/// vendedor de la tienda...), cómo se la nombra, cómo se la encontró y de qué usuario interno
/// hereda los permisos.
/// </summary>
public class UsuarioIdentidadHalladaDTO
{
    /// <summary>"interno" o el tipo de la identidad externa.</summary>
    public string Tipo { get; set; } = string.Empty;

    public string Etiqueta { get; set; } = string.Empty;

    /// <summary>Cómo se la encontró (por login, mail, nombre...).</summary>
    public string Como { get; set; } = string.Empty;

    /// <summary>El número del usuario interno (el propio, o del que hereda).</summary>
    public int NumeroInterno { get; set; }

    /// <summary>El login del usuario interno (el propio, o del que hereda).</summary>
    public string LoginInterno { get; set; }

    public string Mail { get; set; }
}
