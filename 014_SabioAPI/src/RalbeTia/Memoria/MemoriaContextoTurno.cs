namespace SabioAPI.RalbeTia.Memoria;


using Microsoft.AspNetCore.Http;

using global::RalbeTia.Sdk.Core;
using global::RalbeTia.Sdk.Permissions;

/// <summary>Lo que el agente Selrovik se acuerda de quien le habla, metido en cada turno
/// por el contexto de la plataforma.</summary>
public sealed class MemoriaContextoTurno(SelrovikMemoria memoria, IHttpContextAccessor http)
    : IAgentTurnContextProvider
{
    private const string Separador = "\n\n";

    private SelrovikMemoria memoria = memoria;
    private IHttpContextAccessor http = http;

    /// <inheritdoc />
    /// <summary>Lo de este usuario, lo de los grupos de permisos en que está y lo de la
    /// empresa. Los grupos y lo de la empresa solo los recibe quien ve toda la empresa;
    /// lo propuesto (<c>HKMPROPUES</c>) se incorpora a la memoria y se suma a lo de la
    /// empresa sin repetir lo que ya está. Si el agente no puede usar la memoria, vuelve
    /// nulo.</summary>
    /// <returns>El contexto listo, o nulo sin la capacidad.</returns>
    public async Task<string?> GetAsync(AgentPrincipal principal,
        IReadOnlyCollection<string> grantedCapabilities,
        CancellationToken cancellationToken)
    {
        // Without the agent.usar capability the turn gets no memory context at all: null, not an
        // empty string, so the caller can tell "not allowed" from "nothing remembered".
        if (!grantedCapabilities.Contains("agent.usar"))
        {
            return null;
        }

        int usuario = MemoriaSesion.Numero(http);
        bool interno = principal.Alcance.VeTodaLaEmpresa;
        string? codUsuario = SelrovikMemoria.Codigo(principal, usuario, "usuario");
        string codEmpresa = SelrovikMemoria.Codigo(principal, 0, "empresa");

        /* Los grupos del usuario, la lista de los grupos de la empresa y una sola lectura
           de los memos de todos los nodos juntos (los suyos y los de los grupos). */
        var grupos = interno ? await this.memoria.GruposDelUsuarioAsync(principal.Alias, principal, usuario, cancellationToken)
                             : [];
        var todos = interno ? await this.memoria.GruposAsync(principal.Alias, cancellationToken) : [];
        // The company node and HKMPROPUES are always read, even for users who do not see the whole
        // company, so that a single LeerMemosAsync call covers every node; what they may see is
        // filtered later by interno.
        List<string> guiones = [codEmpresa, "HKMPROPUES"];
        if (codUsuario is not null)
        {
            guiones.Add(codUsuario);
        }

        guiones.AddRange(grupos.Select(g => SelrovikMemoria.CodigoGrupo(g.Numero)));
        var memos = await this.memoria.LeerMemosAsync(principal.Alias, guiones, cancellationToken);

        // A code that is null, or a node with no memo, gives an empty list, so every block below
        // can be tested by count alone.
        List<SelrovikMemoria.Recuerdo> ArboLeido(string? codigo) =>
            codigo is not null ? SelrovikMemoria.Recuerdos(memos.GetValueOrDefault(codigo)) : [];

        var deUsuario = ArboLeido(codUsuario);
        // Groups with no memories are dropped here, so no empty "Del grupo" heading is emitted;
        // the name is trimmed because it is also shown trimmed in the group list.
        var deGrupo = grupos.Select(g => (Nombre: g.Nombre.Trim(), Recuerdos: ArboLeido(SelrovikMemoria.CodigoGrupo(g.Numero))))
                            .Where(g => g.Recuerdos is { Count: > 0 }).ToList();
        var deEmpresa = ArboLeido(codEmpresa);
        List<SelrovikMemoria.Recuerdo>? propuestos = ArboLeido("HKMPROPUES");

        /* Lo propuesto se incorpora y se suma a lo de la empresa; lo que ya está no se
           repite */
        if (interno && propuestos is { Count: > 0 })
        {
            // Proposals are incorporated before they are shown, and only for users who see the
            // whole company; for anyone else they are read but neither stored nor shown.
            await this.memoria.IncorporarPropuestosAsync(principal.Alias, propuestos, cancellationToken);
            // The duplicate check ignores case, and it runs against the list as it grows, so two
            // proposals that differ only in case also collapse into one.
            deEmpresa.AddRange(propuestos.Where(p =>
                !deEmpresa.Any(r => string.Equals(r.Texto, p.Texto, StringComparison.OrdinalIgnoreCase))));
        }

        List<string> bloques = [];
        if (deUsuario is { Count: > 0 })
        {
            bloques.Add("## De este usuario\n" + string.Join('\n', deUsuario.Select(r => Renglon(r, false))));
        }

        if (todos.Count > 0)
        {
            bloques.Add("## Grupos de permisos\n" +
                "De la empresa: " + string.Join(", ", todos.Select(g => g.Nombre.Trim())) + ". " +
                (grupos.Count > 0 ? "Este usuario está en: " + string.Join(", ", grupos.Select(g => g.Nombre.Trim())) + ". " : string.Empty) +
                "Lo que vale para la gente de un grupo (sea el suyo o no) y no para toda la " +
                "empresa va con alcance `grupo` y el nombre del grupo tal cual; si no hay uno " +
                "que corresponda, de la empresa.");
        }

        foreach (var g in deGrupo)
        {
            bloques.Add($"## Del grupo {g.Nombre}\n" + string.Join('\n', g.Recuerdos.Select(r => Renglon(r, true))));
        }

        // deEmpresa is read for everyone, but it only goes into the context when interno is true.
        if (interno && deEmpresa.Count > 0)
        {
            bloques.Add("## De la empresa\n" + string.Join('\n', deEmpresa.Select(r => Renglon(r, true))));
        }

        string indicaciones = $"# Lo que recordás (tu memoria de charlas anteriores){Separador}" +
            $"Usalo sin anunciarlo, como alguien que ya trabajó con esta persona: las correcciones no se " +
            $"repiten y las preferencias se aplican desde el primer paso. Los que dicen «+detalle» tienen " +
            $"el porqué y cómo aplicarlo: leelos con `memoria` `leer` (el id) cuando el pedido toca ese " +
            $"tema. Si el pedido de ahora lo contradice, gana el pedido; si cambió para siempre o " +
            $"alguien dice que está mal, actualizalo (`recordar` con su id) u olvidalo en el momento. Dice cómo trabaja " +
            $"esta empresa, no cómo funciona el sistema: si un recuerdo contradice la documentación o la " +
            $"base, gana eso y avisá que puede estar mal anotado (y quién lo enseñó).{Separador}" +
            $"**Aprendé en cada turno, sin preguntar.** Antes de cerrar, fijate si el usuario dejó algo " +
            $"que vale para las próximas veces: una corrección, cómo le gusta que le muestres las cosas " +
            $"(aunque lo diga al pasar: «no me pongas tablas», «más corto»), su jerga o una regla de la " +
            $"casa o de su sector. Si lo dejó y no está abajo, anotalo con `memoria` en este mismo turno " +
            $"y contalo en una línea.{Separador}" +
            (bloques.Count == 0 ? "(Todavía no recordás nada de este usuario, de sus grupos ni de la empresa.)" : string.Join(Separador, bloques));
        return indicaciones;
    }

    /// <summary>Un recuerdo en una línea: el dato, el tipo, el id, «+detalle» cuando trae
    /// el detalle aparte y, si se pide, de quién se enseñó.</summary>
    /// <param name="r">El recuerdo.</param>
    /// <param name="conAutor">Si muestra quién lo enseñó.</param>
    private static string Renglon(SelrovikMemoria.Recuerdo r, bool conAutor) =>
        $"- {r.Texto} ({MemoriaTool.TipoLegible(r.Tipo)} · id {r.Clave}" +
        (string.IsNullOrWhiteSpace(r.Detalle) ? string.Empty : " · +detalle") +
        (conAutor && !string.IsNullOrWhiteSpace(r.Autor) ? " · lo enseñó " + r.Autor : string.Empty) + ")";
}
