/*
 * Describes which slice of data an identity may see: the whole company, one account, one seller,
 * or an unresolved identity.
 */
namespace RalbeTia.Sdk.Permissions;

public sealed record AgentDataScope(
    AgentScopeKind Kind,
    int? Cuenta = null,
    int? Vendedor = null)
{
    public static readonly AgentDataScope Empresa = new(AgentScopeKind.Empresa);
    public static readonly AgentDataScope Indeterminado = new(AgentScopeKind.Indeterminado);

    /// <summary>
    /// Only the id matching the kind is set, so DeCuenta(42) gives Cuenta 42 and Vendedor null.
    /// </summary>
    public static AgentDataScope DeCuenta(int cuenta) => new(AgentScopeKind.Cuenta, Cuenta: cuenta);
    public static AgentDataScope DeVendedor(int vendedor) => new(AgentScopeKind.Vendedor, Vendedor: vendedor);

    public bool VeTodaLaEmpresa => Kind == AgentScopeKind.Empresa;

    /// <summary>
    /// Any kind not listed here, Indeterminado included, gets the no-access text.
    /// </summary>
    public string Descripcion => Kind switch
    {
        AgentScopeKind.Empresa => "usuario interno de la empresa: ve los datos de la empresa",
        AgentScopeKind.Cuenta => $"usuario externo atado a la cuenta {Cuenta}: ve solo lo suyo",
        AgentScopeKind.Vendedor => $"vendedor {Vendedor}: ve solo su cartera",
        _ => "identidad sin resolver: sin acceso a datos",
    };
}
