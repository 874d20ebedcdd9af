namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// Resuelve las opciones del agente que rigen el turno en curso (las del servidor, o las de la
/// empresa cuando el host las reemplaza).
/// </summary>
public interface IAgentOptionsResolver
{
    RalbeTiaOptions Current { get; }
}
