namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Three display parts of an estimate; Texto joins them as "Que: Duracion. Carga".
/// </summary>
public sealed record EstimacionFabrica(string Que, string Duracion, string Carga)
{
  /// <summary>Las tres partes armadas en un solo texto.</summary>
  public string Texto => $"{Que}: {Duracion}. {Carga}";
}
