namespace SabioAPI.RalbeTia;

/// <summary>Las charlas guardadas del asistente, por empresa y usuario.</summary>
public sealed class RalbeTiaChatHistorialStore
{
}
