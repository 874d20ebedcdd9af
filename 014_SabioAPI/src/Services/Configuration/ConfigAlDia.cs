using System;
using System.Collections.Generic;

namespace SabioAPI.Services.Configuration;

// Lo que aporta cada revisión de que la configuración está completa.
public sealed record ConfigAlDia(
    IReadOnlyList<string> Agregadas,
    IReadOnlyList<string> Cambiadas,
    IReadOnlyList<string> Mudanzas,
    IReadOnlyList<string> DeListas,
    long Version)
{
    // Las mudanzas no cuentan como cambios.
    public bool HuboCambios => Agregadas.Count + Cambiadas.Count + DeListas.Count > 0;
}
