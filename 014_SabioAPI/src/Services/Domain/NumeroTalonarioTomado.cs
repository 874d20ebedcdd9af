namespace SabioAPI.Services.Domain;

/// <summary>
/// Número de talonario tomado por un generador externo previamente.
/// </summary>
/// <param name="Generador">
/// Identificador descriptivo del instrumento que tomó el número.
/// </param>
/// <param name="Numero">El número entero que ese generador ya tomó.</param>
public readonly record struct NumeroTalonarioTomado(string Generador, int Numero);
