namespace QuataTia.DTOs;

/// <summary>
/// Par número y nombre de una fila de un maestro.
/// </summary>
public record NumeroNombre<TNumero, TNombre>(TNumero Numero, TNombre Nombre);
