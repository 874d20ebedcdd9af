namespace RalbeTia.Sdk.Codigo;

public sealed class LogicaDeLaBase
{
}
