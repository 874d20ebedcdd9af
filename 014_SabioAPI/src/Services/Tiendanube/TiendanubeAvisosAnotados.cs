namespace SabioAPI.Services.Tiendanube;

/// <summary>Cuántos de los avisos necesarios quedaron anotados en la tienda y, si falta alguno, qué pasó.</summary>
public sealed record TiendanubeAvisosAnotados(int Anotados, string? Problema);
