namespace RalbeTia.Sdk.Permissions;

// identidad tipada que recorre todo el agente. la fija la capa de acceso y viaja
// inmutable: las tools resuelven desde aqui, no desde el mensaje ni desde rutas
// hardcodeadas. "identidad se pasa como dato, no como prompt".
public sealed record AgentPrincipal
{
    /// <summary>
    /// Alcance is required, so every construction must also set it in an object initializer.
    /// </summary>
    public AgentPrincipal(string Alias, string Usuario, string TipoUsuario, string? AliasConsulta = null)
    {
        this.Alias = Alias;
        this.Usuario = Usuario;
        this.TipoUsuario = TipoUsuario;
        this.AliasConsulta = AliasConsulta;
    }

    // empresa de la identidad: la que resolvio la verificacion (a que BD entra).
    public string Alias { get; init; }

    public string Usuario { get; init; }

    public string TipoUsuario { get; init; }

    // empresa a consultar: la que escribio el usuario (slash, indice A,
    // /seleccionar). Null = la de la identidad.
    public string? AliasConsulta { get; init; }

    /// <summary>
    /// The data scope travels with the identity, so tools read it from here rather than from the
    /// message.
    /// </summary>
    public required AgentDataScope Alcance { get; init; }

    // Empresa REALMENTE consultada: la pedida o, si no se pidio otra, la de la
    // identidad.
    public string AliasDatos =>
        string.IsNullOrWhiteSpace(AliasConsulta) ? Alias : AliasConsulta.Trim();

    // consultar otra empresa permitida: politica IN-TURN.
    public bool ConsultaOtraEmpresa =>
        !string.Equals(AliasDatos, Alias, StringComparison.OrdinalIgnoreCase);

    // la empresa root administra otras empresas.
    public bool EsRoot { get; init; }

    // usuario interno: su identidad somos "nosotros" y puede mirar a otras
    // empresas (los externos no).
    public bool EsEmpresaEquipo { get; init; }

    /// <summary>
    /// Deconstruction yields only the four constructor values; Alcance, EsRoot and EsEmpresaEquipo
    /// are left out.
    /// </summary>
    public void Deconstruct(out string Alias, out string Usuario, out string TipoUsuario, out string? AliasConsulta)
    {
        Alias = this.Alias;
        Usuario = this.Usuario;
        TipoUsuario = this.TipoUsuario;
        AliasConsulta = this.AliasConsulta;
    }
}
