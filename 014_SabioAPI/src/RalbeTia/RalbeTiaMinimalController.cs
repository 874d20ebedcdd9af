#region Usings Directive

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using System.Text.Json;

#endregion

namespace SabioAPI.RalbeTia
{
    public static partial class RalbeTiaMinimalController
    {
        // ------------------------------------------------------------
        // Tope de caracteres de la bitácora que entra al historial armado.
        // ------------------------------------------------------------
        private const int MaxBitacoraEnHistorial = 8000;

        /// <summary>
        /// Decide si el usuario puede consultar a Selrovik sobre OTRO REPO (alias_contexto).
        /// La verdad y su razón viven en <see cref="EmpresasConsultaCruzada"/>;
        /// esta es solo la costura al request.
        /// </summary>
        private static bool PuedeConsultarOtraEmpresa(HttpContext context, string aliasSesion)
        {
            // Configuration is read on every call. This method adds no rule of its own.
            return EmpresasConsultaCruzada.Permite(context.RequestServices
                .GetRequiredService<IConfiguration>(), aliasSesion);
        }

        /// <summary>
        /// La identidad del turno, del token: empresa, usuario, tipo y alcance. Otra empresa a consultar
        /// sólo la pide quien puede consultar otras y tiene que estar configurada; si no, o si el token no
        /// trae empresa o usuario, null.
        /// </summary>
        private static AgentPrincipal? ResolverPrincipal(HttpContext context, string? aliasConsulta, SabioAPI.Services.IConfiguracionEmpresasService empresas)
        {
            var alias = SabioAPI.Extensions.ClaimsPrincipalExtensions.GetAlias(context.User);
            var usuario = context.User.FindFirst("User")?.Value;
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario)) return null;
            var consulta = string.IsNullOrWhiteSpace(aliasConsulta) ? null : aliasConsulta.Trim();
            if (consulta != null && !string.Equals(consulta, alias, StringComparison.OrdinalIgnoreCase)
                && (!PuedeConsultarOtraEmpresa(context, alias) || !empresas.ListarAliases().Contains(consulta, StringComparer.OrdinalIgnoreCase)))
                return null;
            return new AgentPrincipal(alias, usuario, context.User.FindFirst("TipoUsuario")?.Value ?? "", consulta)
            {
                Alcance = ResolverAlcance(context),
                EsRoot = context.User.IsInRole("InternoRoot"),
                EsEmpresaEquipo = PuedeConsultarOtraEmpresa(context, alias),
            };
        }

        /// <summary>
        /// Qué datos ve el usuario del token: el interno, toda la empresa; el cliente, su cuenta; el
        /// vendedor, su cartera (el número es su UserId). Sin tipo o sin número, nada.
        /// </summary>
        private static AgentDataScope ResolverAlcance(HttpContext context)
        {
            if (!int.TryParse(context.User.FindFirst("TipoUsuario")?.Value, out var tipo)) return AgentDataScope.Indeterminado;
            int.TryParse(context.User.FindFirst("UserId")?.Value, out var numero);
            return (SabioAPI.Services.TipoUsuario)tipo switch
            {
                SabioAPI.Services.TipoUsuario.Interno => AgentDataScope.Empresa,
                SabioAPI.Services.TipoUsuario.Cliente when numero > 0 => AgentDataScope.DeCuenta(numero),
                SabioAPI.Services.TipoUsuario.Vendedor when numero > 0 => AgentDataScope.DeVendedor(numero),
                _ => AgentDataScope.Indeterminado,
            };
        }

        /// <summary>
        /// Lo que la pantalla del chat muestra de lo que el usuario puede hacer con el agente: las
        /// capacidades concedidas, las tools del turno que abriría (las mismas que recorta el inicio del
        /// turno por alcance), los especialistas cuyas capacidades tiene y las pantallas de sus casos de
        /// uso. En modo equipo (el pase de la central validado) puede usarlo y no cuenta como externo.
        /// </summary>
        internal static async Task<QuataTia.DTOs.RalbeTia.AgentPerfilDTO> ResolverPerfilAsync(HttpContext context,
            global::RalbeTia.Sdk.Configuration.RalbeTiaOptions options, SabioAPI.Services.IConfiguracionEmpresasService empresas,
            IAgentCapabilityPolicy politica, global::RalbeTia.Sdk.Tools.AgentToolRegistry tools,
            global::RalbeTia.Sdk.Specialists.SpecialistRegistry especialistas, global::RalbeTia.Sdk.UseCases.IUseCaseCatalog casos,
            bool modoEquipo, CancellationToken ct)
        {
            var perfil = new QuataTia.DTOs.RalbeTia.AgentPerfilDTO();
            var principal = ResolverPrincipal(context, null, empresas);
            if (principal is null) return perfil;

            await tools.EnsureDynamicToolsAsync(ct);
            var granted = await politica.ResolveGrantedAsync(
                tools.RequiredCapabilities.Append("agent.usar").Distinct(StringComparer.Ordinal).ToList(), ct);
            bool empresa = principal.Alcance.VeTodaLaEmpresa;
            perfil.Capacidades = granted.Order(StringComparer.Ordinal).ToList();
            perfil.Tools = tools.BuildTurnToolset(granted)
                .Where(t => empresa ? !t.Descriptor.RequiereAlcanceAcotado : !global::RalbeTia.Sdk.Init.TurnInitializer.FueraDeAlcanceExterno(t.Descriptor))
                .Select(t => t.Descriptor.Name).ToList();
            perfil.Especialistas = especialistas.Todos
                .Where(e => e.Capacidades.All(granted.Contains) && (empresa || !e.RequiereAlcanceEmpresa))
                .Select(e => e.Id).ToList();
            perfil.Pantallas = (await casos.ListGrantedAsync(principal, null, ct))
                .Where(c => c.EsPantalla && !c.Oculta).Select(c => c.Codigo).ToList();
            perfil.PuedeUsar = modoEquipo || global::RalbeTia.Sdk.Init.TurnInitializer.CanOpenTurn(granted);
            // Como al abrir el turno: el modo autónomo sólo lo pide el root o la empresa equipo.
            perfil.PuedeModoAutonomo = modoEquipo || principal.EsRoot || principal.EsEmpresaEquipo;
            perfil.Externo = !modoEquipo && !empresa;
            return perfil;
        }

        /// <summary>El resumen de una corrida para la pantalla: de qué charla y turno es, qué se preguntó,
        /// quién la disparó, cuándo empezó y terminó, cómo terminó y cuántos eventos lleva.</summary>
        internal static QuataTia.DTOs.RalbeTia.AgentTurnoEnCursoDTO MapearTurno(RalbeTiaRun run) => new()
        {
            RunId = run.RunId,
            SessionId = run.SessionId,
            TurnId = run.TurnId,
            Pregunta = run.Pregunta,
            Disparo = run.Origen?.Disparo ?? OrigenDelTurno.DisparoUsuario,
            Inicio = run.Inicio,
            Fin = run.Fin,
            Terminado = run.Terminado,
            Cancelado = run.Cancelado,
            Eventos = run.Cantidad,
            Motivo = run.Falla ?? run.Origen?.Motivo,
        };

        /// <summary>
        /// La clave del botón que abrió este turno: el historial del cliente es el JSON de sus globos (como el
        /// documento del chat: text, isUser); si el último es del agente y trae "opciones" (las de una tarjeta
        /// de elegir: id y texto) y la pregunta es el texto de una, su id. Si no, null.
        /// </summary>
        private static string? BotonTocado(string? historial, string? pregunta)
        {
            var ultimo = GlobosDelCliente(historial).LastOrDefault();
            if (ultimo.Texto is null || ultimo.EsUsuario || string.IsNullOrWhiteSpace(pregunta)) return null;
            return ultimo.Opciones.FirstOrDefault(o => string.Equals(o.Texto, pregunta.Trim(), StringComparison.OrdinalIgnoreCase)).Id;
        }

        /// <summary>
        /// El historial del turno: el de la sesión guardada; si el servidor no la tiene (venció o se
        /// reinició), los globos que manda el cliente, empezando por uno del usuario. Lo viejo se pliega
        /// con <see cref="Compactar"/>.
        /// </summary>
        private static IReadOnlyList<ModelMessage> ResolverHistorial(RalbeTiaSessionStore sessions, AgentPrincipal principal,
            string sessionId, string? historial)
        {
            var guardado = sessions.GetHistory(principal.Alias, SelrovikTurnos.Duenio(principal), sessionId);
            if (guardado.Count > 0) return Compactar(guardado.ToList());
            return Compactar(GlobosDelCliente(historial)
                .Select(g => g.EsUsuario ? ModelMessage.UserText(g.Texto) : ModelMessage.AssistantText(g.Texto))
                .SkipWhile(m => m.Role != ModelRole.User).ToList());
        }

        /// <summary>Los globos con texto del historial del cliente (un arreglo, o el documento con "messages");
        /// un texto que no es ese JSON no trae ninguno.</summary>
        private static List<(string Texto, bool EsUsuario, List<(string Id, string Texto)> Opciones)> GlobosDelCliente(string? historial)
        {
            var globos = new List<(string Texto, bool EsUsuario, List<(string Id, string Texto)> Opciones)>();
            if (string.IsNullOrWhiteSpace(historial)) return globos;
            try
            {
                using var doc = JsonDocument.Parse(historial);
                var mensajes = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("messages", out var m)
                    ? m : doc.RootElement;
                if (mensajes.ValueKind != JsonValueKind.Array) return globos;
                foreach (var g in mensajes.EnumerateArray())
                {
                    if (g.ValueKind != JsonValueKind.Object) continue;
                    var texto = g.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()!.Trim() : "";
                    if (texto.Length == 0) continue;
                    globos.Add((texto, g.TryGetProperty("isUser", out var u) && u.ValueKind == JsonValueKind.True, OpcionesDelGlobo(g)));
                }
            }
            catch (JsonException) { globos.Clear(); }
            return globos;
        }

        /// <summary>Las opciones del globo: un arreglo de {id, texto} o ese arreglo como texto, como lo manda la tarjeta de elegir.</summary>
        private static List<(string Id, string Texto)> OpcionesDelGlobo(JsonElement globo)
        {
            if (!globo.TryGetProperty("opciones", out var o)) return new();
            try
            {
                using var texto = o.ValueKind == JsonValueKind.String ? JsonDocument.Parse(o.GetString()!) : null;
                var lista = texto?.RootElement ?? o;
                if (lista.ValueKind != JsonValueKind.Array) return new();
                return lista.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.Object && x.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                        && x.TryGetProperty("texto", out var tx) && tx.ValueKind == JsonValueKind.String)
                    .Select(x => (x.GetProperty("id").GetString()!, x.GetProperty("texto").GetString()!.Trim()))
                    .ToList();
            }
            // Unas opciones ilegibles dejan el globo sin botones, no el historial sin globos.
            catch (JsonException) { return new(); }
        }

        /// <summary>
        /// Las tarjetas que este hilo modeló (las del plan) vuelven a ser los borradores vigentes, cada
        /// una por el RetomarDraft de su pestaña; la que no se puede (otro borrador sin grabar) queda en el log.
        /// </summary>
        private static void RetomarBorradoresDelHilo(IServiceProvider servicios, PlanIAStore planes, AgentPrincipal principal, string sessionId)
        {
            var registro = planes.PorSesion(principal.Alias, principal.Usuario, sessionId);
            if (registro is null) return;
            foreach (var (tipo, propuestaId) in registro.Tarjetas)
            {
                try
                {
                    string? motivo = tipo switch
                    {
                        "comprobantes" => servicios.GetRequiredService<SabioAPI.Interfaces.IComprobantesIAService>().RetomarDraft(principal.Alias, principal.Usuario, propuestaId),
                        "configuracion" => servicios.GetRequiredService<SabioAPI.Services.Domain.ConfiguracionIAService>().RetomarDraft(principal.Alias, principal.Usuario, propuestaId),
                        "maestros" => servicios.GetRequiredService<SabioAPI.Interfaces.IMaestrosIAService>().RetomarDraft(principal.Alias, principal.Usuario, propuestaId),
                        "usuarios" => servicios.GetRequiredService<SabioAPI.Interfaces.IUsuariosIAService>().RetomarDraft(principal.Alias, principal.Usuario, propuestaId),
                        _ => null,
                    };
                    if (motivo is not null)
                        Comunes.MyLogger.logger.Information("Selrovik: no se retomó la tarjeta {Tipo} {Id} del hilo {Sesion}: {Motivo}", tipo, propuestaId, sessionId, motivo);
                }
                catch (Exception ex)
                {
                    Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudo retomar la tarjeta {Tipo} {Id} del hilo {Sesion}", tipo, propuestaId, sessionId);
                }
            }
        }

        public static async ValueTask<object> SoloConPermisoDeSelrovikAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            // Si el pedido trae el pase de la central, se valida PRIMERO,
            // antes de mirar permisos.
            if (PaseDeLaCentral.TraePase(context.HttpContext))
            {
                // This validation is awaited before the permission lookup. Whatever it changes on
                // the request is therefore in place when the policy resolves grants. When no pass
                // is present, validation is skipped entirely.
                await context.HttpContext.RequestServices
                    .GetRequiredService<PaseDeLaCentral>()
                    .ValidarDelPedidoAsync(context.HttpContext);
            }

            // Chequea que el usuario tenga permiso de "agent.usar"
            string[] vs1 = new string[1]
            {
                "agent.usar"
            };
            // Only "agent.usar" is asked for, so the returned set holds at most that one
            // permission. The request's abort token is passed along, so a dropped client cancels
            // the lookup.
            IReadOnlySet<string> readOnlySet = await context.HttpContext.RequestServices.GetRequiredService<IAgentCapabilityPolicy>().ResolveGrantedAsync((IReadOnlyCollection<string>)vs1, context.HttpContext.RequestAborted);
            IReadOnlySet<string> permisosDeUsuario = readOnlySet;
            // Anything but an explicit grant of "agent.usar" in the resolved set ends in a 403
            // JSON body, and next() never runs. The endpoint only executes when the policy returns
            // that permission.
            return !permisosDeUsuario.Contains("agent.usar") ? Results.Json((object)new
            {
                message = "No tenés permiso para usar a Selrovik."
            }, (JsonSerializerOptions)null, (string)null, new int?(403)) : await next(context);
        }
    }
}
