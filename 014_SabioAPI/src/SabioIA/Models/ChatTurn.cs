namespace SabioAPI.SabioIA.Models;

// Un turno de la conversación: rol y contenido
public record ChatTurn(string Role, string Content);
