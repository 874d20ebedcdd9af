namespace RalbeTia.Sdk.Providers;

/// <summary>Rol de un mensaje de la conversación.</summary>
public enum ModelRole
{
    User,
    Assistant,
}
