using SabioAPI.GlobalUsings;

namespace SabioAPI.Services;

/// <summary>
/// Fuente única de configuración por alias/empresa (régimen multiempresa —
/// todo por alias, nada single-tenant).
/// <para>
/// Centraliza el acceso a la configuración por alias para que deje de estar
/// regada entre archivos, partials <c>connections_*.cs</c> hardcodeados y env
/// vars sueltas que consume cada capa por su lado.
/// </para>
/// </summary>
public interface IConfiguracionEmpresasService
{
    /// <summary>
    /// Configuración de una empresa, resuelta por su alias técnico
    /// (case-insensitive). Lanza <see cref="ArgumentException"/> si el alias
    /// no existe en la tabla — no hay fallback silencioso a otra entrada: el
    /// contrato es que el llamador siempre conoce un alias válido.
    /// </summary>
    EmpresaConfig ObtenerConfigPorAlias(string alias);

    /// <summary>
    /// Conjunto cerrado de aliases conocidos por la tabla — punto único de
    /// validación y de derivación humano→técnico en todo el app.
    /// </summary>
    IReadOnlyCollection<string> ListarAliases();

    /// <summary>
    /// Aliases accesibles en el login (<c>EmpresaConfig.ListarEnLogin</c>):
    /// los que el cliente ve en su lista de empresas y donde corre el bootstrap
    /// ocioso. Es un subconjunto de <see cref="ListarAliases"/> — conviven
    /// aliases donde se opera la configuración pero no se entra desde el login.
    /// </summary>
    IReadOnlyCollection<string> ListarAliasesLogin();

    /// <summary>
    /// Las entradas completas de la tabla, en una sola lectura.
    /// </summary>
    IReadOnlyList<EmpresaConfig> ListarTodas();
}
