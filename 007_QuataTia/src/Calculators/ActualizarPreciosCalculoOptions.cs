namespace QuataTia.Calculators;

/// <summary>
/// Cómo calcular los precios sugeridos de lista.
/// </summary>
public class ActualizarPreciosCalculoOptions
{
    /// <summary>
    /// Both flags are false unless set.
    /// </summary>
    public bool UsaListaLectura { get; set; }

    public bool BloqueoArticulos { get; set; }
}
