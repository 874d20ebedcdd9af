using Microsoft.Extensions.Configuration;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Qué empresas pueden consultar desde Selrovik la base de otra: las de "Settings:SabioIA:AliasesConsultaCruzada"
/// o, si no se configuró la lista, sólo seldetia.
/// </summary>
public static class EmpresasConsultaCruzada
{
    public const string Clave = "Settings:SabioIA:AliasesConsultaCruzada";

    /// <summary>La empresa que puede si nadie configuró la lista.</summary>
    public const string PorDefecto = "seldetia";

    /// <summary>Si el alias de la sesión puede consultar otra empresa (sin mayúsculas ni espacios de los extremos).</summary>
    public static bool Permite(IConfiguration configuration, string? alias)
    {
        var buscado = alias?.Trim();
        if (string.IsNullOrEmpty(buscado)) return false;

        var lista = configuration.GetSection(Clave).Get<List<string>>();
        if (lista is null || lista.Count == 0) lista = [PorDefecto];
        return lista.Any(a => string.Equals(a?.Trim(), buscado, StringComparison.OrdinalIgnoreCase));
    }
}
