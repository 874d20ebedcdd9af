namespace SabioAPI.Services.Configuration;

/// <summary>Un valor de configuración tal como está guardado.</summary>
public sealed class ConfigValor
{
    /// <summary>Ruta del dato con dos puntos entre niveles (Smtp:Password).</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>El valor guardado; cifrado si Cifrado.</summary>
    public string Valor { get; set; }

    /// <summary>Si el valor está cifrado y se descifra al leerlo.</summary>
    public bool Cifrado { get; set; }

    /// <summary>De dónde vino el valor.</summary>
    public string Origen { get; set; } = string.Empty;

    /// <summary>Número del último cambio hecho sobre este dato.</summary>
    public long Version { get; set; }

    /// <summary>Cuándo se guardó por última vez.</summary>
    public DateTime Fecha { get; set; }

    /// <summary>Quién lo guardó por última vez.</summary>
    public string? Usuario { get; set; }
}

/// <summary>Una entrada del registro de cambios.</summary>
public sealed class ConfigCambio
{
    /// <summary>Número de orden del cambio.</summary>
    public long Id { get; set; }

    /// <summary>Versión de la configuración después del cambio.</summary>
    public long Version { get; set; }

    /// <summary>La ruta del dato que cambió.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>El valor anterior.</summary>
    public string? Antes { get; set; }

    /// <summary>El valor nuevo.</summary>
    public string? Despues { get; set; }

    /// <summary>De dónde vino el cambio.</summary>
    public string Origen { get; set; } = string.Empty;

    /// <summary>Quién lo cambió.</summary>
    public string? Usuario { get; set; }

    /// <summary>Cuándo.</summary>
    public DateTime Fecha { get; set; }
}

/// <summary>
/// Un dato de los archivos tal como quedó la última vez que se aplicó.
/// </summary>
public sealed class ConfigArchivoBase
{
    /// <summary>La ruta del dato.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>
    /// La huella del dato al aplicarse la última vez.
    /// </summary>
    public string Huella { get; set; } = string.Empty;
}

/// <summary>
/// La última huella de los archivos con la que se aplicó cada dato.
/// </summary>
public sealed class ConfigAplicado
{
    /// <summary>La ruta del dato.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>La huella con la que se aplicó por última vez.</summary>
    public string Huella { get; set; } = string.Empty;

    /// <summary>Cuándo se aplicó por última vez.</summary>
    public DateTime Fecha { get; set; }
}
