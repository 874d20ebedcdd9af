namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>Aviso pendiente de entregar por WhatsApp: texto y archivos adjuntos.</summary>
public sealed class AvisoPendiente
{
    /// <summary>Usuario propietario del aviso.</summary>
    public short Usuario { get; set; }

    /// <summary>Alias propietario del aviso.</summary>
    public string Alias { get; set; } = string.Empty;

    /// <summary>Texto del aviso.</summary>
    public string Texto { get; set; } = string.Empty;

    /// <summary>Archivos a adjuntar.</summary>
    public List<ArchivoPendiente> Archivos { get; set; } = new();

    /// <summary>Momento en que se dejo el aviso.</summary>
    public DateTime Cuando { get; set; }
}

/// <summary>Archivo adjunto de un <see cref="AvisoPendiente"/>.</summary>
public sealed class ArchivoPendiente
{
    /// <summary>Nombre con el que se ve el archivo.</summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>Ruta del archivo en disco.</summary>
    public string Ruta { get; set; } = string.Empty;
}
