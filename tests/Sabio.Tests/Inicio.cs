using System.Runtime.CompilerServices;

namespace Sabio.Tests;

/// <summary>
/// Lo mismo que Program.Main fija antes de usar Npgsql: fechas sin zona, como las guarda el sistema.
/// </summary>
internal static class Inicio
{
    [ModuleInitializer]
    internal static void Npgsql() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
}
