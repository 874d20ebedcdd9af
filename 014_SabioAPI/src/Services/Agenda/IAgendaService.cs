using SabioDbContext;

namespace SabioAPI.Services.Agenda;

/// <summary>Cómo guardar la agenda: inmediato o diferido, y si lo hace Selrovik.</summary>
public sealed record AgendaGuardarOpciones(bool PorSelrovik = false, int DiferirAvisosSegundos = 0, bool Silencioso = false, bool Deshacer = false);

/// <summary>Quién ocupa un rango (el usuario y en qué horario).</summary>
public sealed record AgendaOcupado(int Usuario, DateTime Desde, DateTime Hasta);

/// <summary>Datos de un seguimiento cerrado.</summary>
/// <param name="Conversacion">Conversación del seguimiento.</param>
public sealed record AgendaSeguimientoCerrado(int Numero, string Titulo, string Conversacion);
