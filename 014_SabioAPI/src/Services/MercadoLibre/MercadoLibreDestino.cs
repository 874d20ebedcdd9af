using System.Text.Json;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// A dónde mandar los avisos de una cuenta (PROYECTO ML §3.2). Solo uno: el de la última
/// conexión, aunque hayan abierto dos negocios con la misma cuenta — los códigos de los
/// avisos se leen de la base de ESE negocio, y mandarles los avisos a los dos sería leer
/// la base del equivocado en el que no es.
/// </summary>
public sealed class MercadoLibreDestino
{
    /// <summary>Alias de un negocio de este mismo servidor (OAuth local) — si no, es <see langword="null"/>.</summary>
    public string Alias { get; set; }

    /// <summary>Dirección del negocio remoto (servidor propio del usuario) — si no, es <see langword="null"/>.</summary>
    public string Servidor { get; set; }

    /// <summary>Cuándo se anotó (hora local).</summary>
    public DateTime Cuando { get; set; }
}
