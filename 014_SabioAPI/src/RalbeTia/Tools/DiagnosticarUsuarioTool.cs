using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Por qué no ve lo que le toca. Identifica a la persona con cualquier pista
/// y muestra grupos de Seguridad, permisos propios y pantallas.
/// </summary>
public sealed class DiagnosticarUsuarioTool : IAgentTool
{
    public const string ToolName = "diagnosticar_usuario";

    private readonly IUsuariosIAService _usuarios;

    public DiagnosticarUsuarioTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Primera llamada. Identifica a la persona con CUALQUIER pista:\r\n" +
                "login, nombre, apellido, mail, cargo (directora técnica), CUIT,\r\n" +
                "número, cliente o vendedor. No pidas el login. Una llamada por\r\n" +
                "persona; si el encargo nombra varios, llamá por cada uno.\r\n" +
                "El resultado trae mail y si puede entrar: un mismo mail es\r\n" +
                "duplicado CONFIRMADO, no “posible”. Un buzón compartido lista\r\n" +
                "a todos: no digas que no existe. Si es interno, diagnóstico\r\n" +
                "completo (grupos y pantallas de Seguridad). Si es\r\n" +
                "cliente/vendedor de tienda, decí de quién hereda. Sin pista lista\r\n" +
                "supervisores. Después de un grabado, si preguntan quién quedó\r\n" +
                "o quién falta, llamá esta tool por cada nombre. No adivines.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["quien"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] =
                            "Una persona: nombre, mail, cargo, CUIT, cliente o vendedor. " +
                            "No pegues la lista entera."
                    },
                    ["login"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Igual que quien. Se acepta por compatibilidad."
                    },
                    ["numero"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "USUARIOS.NUMERO si no hay login."
                    }
                }
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            // El detalle de cada usuario se recorta aparte: el tope existe para
            // los casos donde ni los mejores cuelgan y una lista de cientos
            // reventaría el contexto de todos los turnos que vienen.
            Limits = new ToolLimits(12000, 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        var pista = UsuarioToolJson.Pista(arguments, "quien", "login");
        var numero = UsuarioToolJson.Entero16(arguments, "numero");
        if (pista.Length > 0) return "Buscando a " + pista;
        if (numero is not null && numero != 0) return $"Diagnosticando usuario #{numero}";
        return "Listando usuarios root de esta empresa";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var d = await _usuarios.DiagnosticarAsync(
            context.Principal.AliasDatos,
            UsuarioToolJson.Pista(arguments, "quien", "login"),
            UsuarioToolJson.Entero16(arguments, "numero"),
            cancellationToken,
            operadorSupervisor: context.Principal.EsRoot).ConfigureAwait(false);

        // The tool only fails outright when nothing was found and the service left a message; an
        // empty base with a found user, or a message alongside results, still produces the report
        // below.
        if (d.Usuario is null && d.UseCasesEnBase == 0 && !string.IsNullOrWhiteSpace(d.Mensaje))
            return ToolResult.Error(d.Mensaje!);

        var sb = new StringBuilder();
        sb.Append("## Diagnóstico ").Append(d.Alias).Append('\n');
        sb.Append("Permisos: Gestión › Seguridad (grupos + particulares). ")
          .Append("El árbol del menú no manda.\n");
        // UseCasesEnBase counts the screens in this company; blocked ones are shown only when
        // there are any, so a zero count adds no parenthesis.
        sb.Append("Pantallas en esta empresa: ").Append(d.UseCasesEnBase);
        if (d.UseCasesBloqueados > 0)
            sb.Append(" (").Append(d.UseCasesBloqueados)
              .Append(" quedan solo para supervisores)");
        sb.Append(".\n");

        if (!string.IsNullOrWhiteSpace(d.Mensaje))
            sb.Append(d.Mensaje).Append('\n');

        // Local function so it can close over d and sb; it returns early when a user was resolved,
        // because then the identity is redundant with the detailed row.
        void Identidades()
        {
            if (d.Identidad is null || d.Usuario is not null) return;
            sb.Append("Identidad: ").Append(d.Identidad.Tipo).Append(' ')
              .Append(d.Identidad.Etiqueta);
            if (!string.IsNullOrWhiteSpace(d.Identidad.LoginInterno))
                sb.Append(" — hereda de ").Append(d.Identidad.LoginInterno);
            sb.Append('\n');
        }

        if (d.Usuario is not null)
        {
            sb.Append('\n');
            RenderFila(sb, d.Usuario, detalle: true);
        }
        else
        {
            Identidades();
        }

        // Esto manda sobre la pregunta "¿a cuántos grabo?": los que comparten
        // mail son el mismo, y contarlos como pendientes mete en la tarjeta a
        // gente que no es distinta. La lista no se vuelca entera.
        if (d.MismoMail.Count > 0)
        {
            sb.Append("\nMismo mail y mismo nombre (duplicado CONFIRMADO, no posible):\n");
            // Rows get full detail only when the group has at most eight entries, so a shared-mail
            // list of dozens keeps just the mail and key lines for each person.
            foreach (var u in d.MismoMail) RenderFila(sb, u, detalle: d.MismoMail.Count <= 8);
        }

        if (d.Homonimos.Count > 0)
        {
            sb.Append("\nSe llaman parecido, pero son personas DISTINTAS (no duplicados):\n");
            foreach (var u in d.Homonimos) RenderFila(sb, u, detalle: d.Homonimos.Count <= 8);
            // Sin esto, el agente le pregunta a la persona cuál de los dos
            // quiere, y la persona contesta que no sabe. Ya está elegido.
            sb.Append("La pista eligió a ")
              .Append(d.Usuario is not null ? Nombre(d.Usuario) : "la persona de arriba")
              .Append(": un cambio se arma para esa persona y la tarjeta avisa que estas ")
              .Append("no se tocan. No preguntes cuál: armalo y decí al lado quién es el otro.\n");
        }

        // Only reported when no confirmed duplicates were listed; with more than two users on one
        // address the mail is treated as a company mailbox, not as evidence of duplication.
        if (d.MismoMail.Count == 0 && d.Usuario is not null && d.CompartenElMail > 2)
        {
            sb.Append("\nEse mail lo comparten ").Append(d.CompartenElMail)
              .Append(" usuarios: es el buzón de la empresa, NO son duplicados y el mail no es suyo. ")
              .Append("La persona de arriba es la correcta, identificada por nombre.\n");
        }

        // Cuando sí cayó encima de alguien, estos otros que matchean la pista
        // son los que la gente confunde: si esto no los nombra, el agente se
        // los atribuye igual a la elegida.
        if (d.OtrosConLaPista.Count > 0)
        {
            // The heading changes with whether a user was chosen: without one these rows are the
            // results themselves, with one they are the lookalikes to keep apart.
            sb.Append(d.Usuario is null
                ? "\nCon esa pista:\n"
                : "\nTambién matchean (otro mail o homónimo):\n");
            // At most 20 rows are rendered; with 25 matches the text lists 20 and then says "… 5
            // más".
            foreach (var u in d.OtrosConLaPista.Take(20))
                RenderFila(sb, u, detalle: d.OtrosConLaPista.Count <= 8);
            // El tope de 20 deja en silencio a lo que viene después. Contar y
            // cerrar con una pregunta es lo que evita dar por hallado a uno
            // cuando había que desambiguar entre más.
            if (d.OtrosConLaPista.Count > 20)
                sb.Append("… ").Append(d.OtrosConLaPista.Count - 20)
                  .Append(" más. Pedí nombre y apellido.\n");
        }
        else if (d.Candidatos.Count > 0 && d.Usuario is null)
        {
            sb.Append("\nCandidatos:\n");
            foreach (var c in d.Candidatos)
            {
                sb.Append("- ").Append(c.Tipo).Append(": ").Append(c.Etiqueta);
                if (!string.IsNullOrWhiteSpace(c.LoginInterno))
                    sb.Append(" → ").Append(c.LoginInterno);
                if (!string.IsNullOrWhiteSpace(c.Mail))
                    sb.Append(" · ").Append(c.Mail);
                sb.Append('\n');
            }
        }

        // El listado de supervisores no tapa a la persona encontrada ni a los
        // candidatos: "dámela a mí" no es una lista de root.
        if (d.Usuario is null && d.Identidad is null && d.Roots.Count > 0)
        {
            sb.Append("\nSupervisores:\n");
            foreach (var r in d.Roots) RenderFila(sb, r, detalle: false);
        }

        if (d.Tienda.Count > 0)
        {
            sb.Append("\nTienda (no se toca):\n");
            foreach (var r in d.Tienda)
            {
                sb.Append("- ").Append(Nombre(r));
                if (r.CuentasQueHeredan > 0)
                    sb.Append(" — ").Append(r.CuentasQueHeredan).Append(" cliente(s)");
                if (r.VendedoresQueHeredan > 0)
                    sb.Append(" — ").Append(r.VendedoresQueHeredan).Append(" vendedor(es)");
                sb.Append(r.EsRoot ? ". Es supervisor." : ". No es supervisor.")
                  .Append('\n');
            }
        }

        // The structured data carries only counts and the found flag; the detailed report lives in
        // the text.
        var data = new Dictionary<string, object?>
        {
            ["encontrado"] = d.Encontrado,
            ["roots"] = d.Roots.Count,
            ["usecases"] = d.UseCasesEnBase
        };
        return ToolResult.Ok(sb.ToString(), data);
    }

    /// <summary>
    /// Login y nombre, marcando al soporte de Sabio y a la plantilla de la tienda.
    /// </summary>
    private static string Nombre(QuataTia.DTOs.RalbeTia.UsuarioDiagnosticoFilaDTO u)
    {
        var quien = $"{u.Login} ({u.Nombre})".Trim();
        if (u.EsSoporteSabio) return quien + " — soporte Sabio";
        if (u.FantasmaB2B) return quien + " — plantilla de la tienda";
        return quien;
    }

    /// <summary>
    /// Una persona por bloque: siempre la línea de mail, clave y depósito; el
    /// detalle (grupos, permisos y pantallas) sólo si se pide.
    /// </summary>
    private static void RenderFila(StringBuilder sb,
        QuataTia.DTOs.RalbeTia.UsuarioDiagnosticoFilaDTO u,
        bool detalle)
    {
        sb.Append("- ").Append(Nombre(u));
        // Support accounts are root too, but their tag already says so, so the supervisor note is
        // left off for them.
        if (u.EsRoot && !u.EsSoporteSabio) sb.Append(" — hoy es supervisor");
        sb.Append(u.Bloqueado ? " — BLOQUEADO (no entra)" : " — puede entrar").Append('\n');

        // El mail y la clave son lo que dispara el "mail repetido" que no lo
        // es, así que van siempre.
        sb.Append("  mail ")
          .Append(string.IsNullOrWhiteSpace(u.Email) ? "(sin mail)" : u.Email.Trim());
        // Invalid is only flagged when there is an address; an empty one already reads "(sin
        // mail)".
        if (!u.EmailValido && !string.IsNullOrWhiteSpace(u.Email)) sb.Append(" (inválido)");
        sb.Append(", clave ")
          .Append(u.TieneClaveUrl ? "sí" : "no")
          .Append(", en la web la clave figura ")
          .Append(u.ClaveVencidaPortal ? "vencida" : "al día")
          .Append(", depósito ")
          .Append(!u.DepositoOk ? "falta" : (u.DeposiNombre ?? "ok"))
          .Append('\n');

        if (!detalle) return;

        if (u.Grupos.Count > 0)
            sb.Append("  grupos: ").Append(string.Join(", ", u.Grupos)).Append('\n');

        sb.Append("  permisos propios (Seguridad): ").Append(u.PermisosParticulares);
        // Fewer than 20 own permissions on a root user means access comes from the supervisor flag
        // rather than from Seguridad entries.
        if (u.EsRoot && u.PermisosParticulares < 20)
            sb.Append(" (vive del tilde de supervisor)");
        sb.Append('\n');

        if (u.PantallasSeguridad.Count > 0)
        {
            sb.Append("  pantallas de Seguridad: ");
            // Screens are capped at 20 with a count of the rest, e.g. 35 screens print 20 and "…
            // +15".
            sb.Append(string.Join("; ", u.PantallasSeguridad.Take(20)));
            if (u.PantallasSeguridad.Count > 20) sb.Append(" … +").Append(u.PantallasSeguridad.Count - 20);
            sb.Append('\n');
        }

        if (u.CuentasQueHeredan > 0)
            sb.Append("  le cuelgan ").Append(u.CuentasQueHeredan)
              .Append(" cliente(s) de la tienda\n");
    }
}
