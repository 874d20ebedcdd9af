namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Pedido de cambio de empresa de un turno del agente. La tool que cambia de empresa lo
/// marca con <see cref="Pedir"/>; quien corre el turno lo toma con <see cref="Tomar"/>, que
/// lo consume. El acceso está protegido con un candado.
///
/// Alias nulo quiere decir "sólo cierro".
/// </summary>
public sealed class CambioDeEmpresa
{
    /// <summary>
    /// One lock guards all three fields so Pedir and Tomar always see a consistent request.
    /// </summary>
    private readonly object _candado = new();
    private bool _pedido;
    private string? _alias;
    private bool _autonomo;

    public void Pedir(string? alias, bool autonomo = false)
    {
        lock (_candado)
        {
            _pedido = true;
            // Blank or whitespace-only aliases are stored as null, meaning close only.
            _alias = string.IsNullOrWhiteSpace(alias) ? null : alias.Trim();
            _autonomo = autonomo;
        }
    }

    public bool Tomar(out string? alias, out bool autonomo)
    {
        lock (_candado)
        {
            // The out values are set before the check, so on false they still carry the last
            // request's data.
            alias = _alias;
            autonomo = _autonomo;
            if (!_pedido)
                return false;
            // Clearing the flag makes the request one-shot: a second Tomar returns false until
            // Pedir is called again.
            _pedido = false;
            return true;
        }
    }
}
