/*
 * Validates an automation configuration and builds its small display texts. Validar runs its
 * checks in a fixed order and returns the first message that applies, or null. It calls
 * ValidarAudiencia near the start, ValidarEvento only when an event is set, and EsNombre for table
 * and column names. Its last step hands the schedule and send checks to
 * Cubos.CuboEnvioAgenda.Validar. UsaPeriodo and AtadaAlDestinatario are used both by the checks
 * and by Descripcion, which shortens the shared description when no period applies.
 */
namespace QuataTia.DTOs.Agenda;

/// <summary>
/// Las reglas comunes de una automatización: qué se puede, qué no, y los
/// textos chicos que usan la pantalla y el servicio.
/// </summary>
public static class AutomatizacionReglas
{
    /// <summary>
    /// These limits are shared by the checks below. MaxRama (20) is reused as the cap on result
    /// mails, on the trimmed menu branch and on each use-case name.
    /// </summary>
    public const int MaxNombre = 60;
    public const int MaxEncargo = 4000;
    public const int MaxRama = 20;
    public const int MaxHistorial = 12;
    public const int MaxHorizonte = 90;
    public const int MaxItems = 5;
    public const int MaxElegidos = 1500;
    public const int MaxConsulta = 6000;
    public const int MaxCriterio = 1000;
    /// <summary>
    /// Casos, Campos, Usuarios and Avisar are each capped at this count separately, not as a total.
    /// </summary>
    public const int MaxEnEvento = 30;
    /// <summary>30 días.</summary>
    public const int MaxNoRepetirMinutos = 43200;

    /// <summary>Sólo hay envíos masivos si eligieron a quién van.</summary>
    public static bool EsMasiva(AutomatizacionConfigDTO c)
        => c.Audiencia != AutomatizacionAudiencia.Ninguna;

    /// <summary>A cada cliente o proveedor: los que tienen cuenta.</summary>
    public static bool EsACuentas(AutomatizacionConfigDTO c)
        => c.Audiencia == AutomatizacionAudiencia.Clientes || c.Audiencia == AutomatizacionAudiencia.Proveedores;

    /// <summary>
    /// Ninguna and any value outside the listed cases fall to the generic
    /// "destinatario"/"destinatarios".
    /// </summary>
    public static string NombreAudiencia(AutomatizacionAudiencia a, bool plural = false) => a switch
    {
        AutomatizacionAudiencia.Clientes => plural ? "clientes" : "cliente",
        AutomatizacionAudiencia.Proveedores => plural ? "proveedores" : "proveedor",
        AutomatizacionAudiencia.Vendedores => plural ? "vendedores" : "vendedor",
        AutomatizacionAudiencia.Usuarios => plural ? "usuarios" : "usuario",
        _ => plural ? "destinatarios" : "destinatario",
    };

    /// <summary>Qué está mal de una configuración, o null si está armada bien.</summary>
    public static string? Validar(AutomatizacionConfigDTO c)
    {
        // Only the first failing check is reported, so a configuration with several problems shows
        // them one at a time as each is corrected.
        if (string.IsNullOrWhiteSpace(c.Plantilla))
            return "Elegí una receta.";
        if (ValidarAudiencia(c) is { } errorAudiencia)
            return errorAudiencia;
        // A Diseno of zero or less counts as no cube design chosen.
        if (c.Plantilla is "CUBO" or "ALERTACUBO" && c.Diseno <= 0)
            return "Elegí el diseño del cubo.";
        if (c.Plantilla == "INFORME" && c.Informe <= 0)
            return "Elegí el informe que se manda.";
        // A VIGIA with an event may leave the query blank, because the event is what it watches.
        if (c.Plantilla == "VIGIA" && string.IsNullOrWhiteSpace(c.Consulta) && c.Evento == null)
            return "Un vigía necesita la consulta que vigila: pedísela a Selrovik.";
        if (c.Evento != null && ValidarEvento(c) is { } errorEvento)
            return errorEvento;
        if (c.Plantilla == "SELROVIK" && string.IsNullOrWhiteSpace(c.Encargo))
            return "Escribí el encargo: qué tiene que hacer Selrovik cada vez que corre.";
        // The raw length is measured, so leading and trailing spaces count toward the 4000 limit.
        if ((c.Encargo?.Length ?? 0) > MaxEncargo)
            return $"El encargo puede tener hasta {MaxEncargo:N0} caracteres.";
        // A whitespace-only task passes here, so only real text is tied to the SELROVIK recipe.
        if (!string.IsNullOrWhiteSpace(c.Encargo) && c.Plantilla != "SELROVIK")
            return "El encargo es sólo para la receta «Encargo a Selrovik».";
        if ((c.Consulta?.Length ?? 0) > MaxConsulta)
            return $"La consulta puede tener hasta {MaxConsulta:N0} caracteres.";
        if ((c.TerminaCuando?.Length ?? 0) > MaxConsulta)
            return $"La consulta de «termina cuando» puede tener hasta {MaxConsulta:N0} caracteres.";
        if (!string.IsNullOrWhiteSpace(c.DecideSolo) && c.Plantilla != "SELROVIK")
            return "Decidir solo es sólo para los encargos a Selrovik: los avisos no graban nada.";
        if ((c.DecideSolo?.Length ?? 0) > MaxCriterio)
            return $"El criterio para decidir solo puede tener hasta {MaxCriterio:N0} caracteres.";
        // Review by Selrovik needs both the VIGIA recipe and a non-blank instruction.
        if (c.Selrovik != null && (c.Plantilla != "VIGIA" || string.IsNullOrWhiteSpace(c.Selrovik.Instruccion)))
            return "Que Selrovik lo revise cuando salta es sólo para los vigías, y con lo que tiene que hacer.";

        // A query is only a filter for mass sends, except for VIGIA and SELROVIK, where it has its
        // own role.
        if (!string.IsNullOrWhiteSpace(c.Consulta) && c.Plantilla is not ("VIGIA" or "SELROVIK") && !EsMasiva(c))
            return "Una consulta sólo filtra un envío a cada cliente, proveedor, vendedor o usuario "
                + "(o es lo que vigila un vigía, o la condición de un encargo a Selrovik).";

        // Both bounds are inclusive: 0 and 90 pass, while -1 and 91 fail.
        if (c.Horizonte is < 0 or > MaxHorizonte)
            return $"Los días tienen que ser entre 0 y {MaxHorizonte}.";
        // Inclusive range: 1 and 200 pass, while 0 and 201 fail.
        if (c.Porcentaje is < 1 or > 200)
            return "El porcentaje tiene que ser entre 1 y 200.";

        // A LIBRE mail needs a subject and either a message body or at least one attached item.
        if (c.Plantilla == "LIBRE")
        {
            if (string.IsNullOrWhiteSpace(c.Asunto))
                return "Poné el asunto del mail.";
            if (string.IsNullOrWhiteSpace(c.Mensaje) && (c.Items ?? []).Count == 0)
                return "Escribí el mensaje (o adjuntá un cubo o un informe).";
        }
        if (c.Plantilla is "COMBINADO" or "LIBRE")
        {
            var items = c.Items ?? [];
            // LIBRE may have no items when it has a message, but COMBINADO needs at least one.
            if (items.Count == 0 && c.Plantilla == "COMBINADO")
                return "Agregá al menos un cubo o un informe.";
            if (items.Count > MaxItems)
                return $"Hasta {MaxItems} cubos o informes por envío.";
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // An item is complete only as a CUBO with Diseno > 0 or an INFORME with Informe >
                // 0; any other Tipo fails.
                var ok = it.Tipo == "CUBO" ? it.Diseno > 0 : it.Tipo == "INFORME" && it.Informe > 0;
                if (!ok)
                    return $"Elegí qué va en el lugar {i + 1} (un diseño de cubo o un informe).";
                // The loop moves on only when the item's format is a defined enum value and none
                // of its fixed inputs is longer than 200 characters. Slots are reported from 1, so
                // items[0] is "lugar 1".
                if (System.Enum.IsDefined(it.Formato) && !(it.Entradas ?? []).Any(e =>
                        e.Valor == AutomatizacionValorEntrada.Fijo && (e.Fijo?.Length ?? 0) > 200))
                    continue;
                return $"Revisá el informe del lugar {i + 1}.";
            }
        }
        // The name is trimmed before measuring, and a null name passes.
        if ((c.Nombre?.Trim().Length ?? 0) > MaxNombre)
            return $"El nombre puede tener hasta {MaxNombre} caracteres.";
        if (!System.Enum.IsDefined(c.Formato))
            return "El formato no es válido.";
        // This applies the same 200-character limit on fixed values to the top-level inputs.
        if ((c.Entradas ?? []).Any(e =>
                e.Valor == AutomatizacionValorEntrada.Fijo && (e.Fijo?.Length ?? 0) > 200))
            return "Un valor fijo del informe es demasiado largo.";
        if (c.Plantilla == "SELROVIK")
        {
            // Para is split into usable addresses and rejected ones; at most five rejected ones
            // are quoted in the message.
            var (dirs, mal) = Cubos.CuboEnvioAgenda.Destinatarios(c.Para);
            if (mal.Count > 0)
                return $"Revisá {(mal.Count == 1 ? "este mail" : "estos mails")}: {string.Join(", ", mal.Take(5))}.";
            if (dirs.Count > MaxRama)
                return $"Hasta {MaxRama} mails para avisar el resultado.";
            // Responsable must fit in a short, so 0 to 32767 pass.
            if (c.Responsable is < 0 or > short.MaxValue)
                return "Elegí para quién es.";
            if ((c.Rama?.Trim().Length ?? 0) > MaxRama)
                return "Elegí la rama del menú de la lista.";
            // A SELROVIK task driven by an event skips the schedule and send checks.
            return c.Evento == null ? Cubos.CuboEnvioAgenda.Validar(c, false) : null;
        }
        // Only SELROVIK may have a responsible user or appear in the menu.
        if (c.Responsable != 0 || c.Menu)
            return "Asignarla a otro usuario y mostrarla en el menú es de los encargos a Selrovik.";
        // Reaching here with an event means a VIGIA, because ValidarEvento rejects every other
        // recipe. Only its mail list is checked, and CuboEnvioAgenda.Validar is skipped.
        if (c.Evento != null)
        {
            var (dirsEvt, malEvt) = Cubos.CuboEnvioAgenda.Destinatarios(c.Para);
            if (malEvt.Count > 0)
                return $"Revisá {(malEvt.Count == 1 ? "este mail" : "estos mails")}: {string.Join(", ", malEvt.Take(5))}.";
            return dirsEvt.Count > MaxRama ? $"Hasta {MaxRama} mails." : null;
        }
        // The second argument is true exactly when the send is not a mass send.
        return Cubos.CuboEnvioAgenda.Validar(c, !EsMasiva(c));
    }

    /// <summary>Lo que la automatización dice de lo que vigila: sus datos, no una tabla aparte.</summary>
    private static string? ValidarEvento(AutomatizacionConfigDTO c)
    {
        // The caller runs this only when Evento is not null, which is what the ! relies on.
        var e = c.Evento!;
        if (c.Plantilla is not ("VIGIA" or "SELROVIK"))
            return "Que salte cuando pasa algo es de los avisos que arma Selrovik (vigía) y de los encargos a Selrovik.";
        if (EsMasiva(c))
            return "Una que salta cuando pasa algo avisa a personas del ERP o a mails, no a cada cliente.";
        // Only these three lowercase literals are accepted.
        if (e.Oido is not ("grabacion" or "falla" or "tabla"))
            return "Elegí qué escucha: una grabación, una grabación que falló o una tabla.";
        if (e.Oido == "tabla" && string.IsNullOrWhiteSpace(e.Tabla))
            return "Falta la tabla que escucha.";
        // The 31-character cap on the trimmed name is tighter than EsNombre's 63. A null table
        // passes here, but a "tabla" listener was already required to name one.
        if ((e.Tabla?.Trim().Length ?? 0) > 31 || (e.Tabla != null && !EsNombre(e.Tabla)))
            return "El nombre de la tabla no es válido.";
        // An empty or null operation list passes.
        if ((e.Operaciones ?? []).Any(o => !AutomatizacionOido.Operaciones.Contains(o)))
            return "Las operaciones de una tabla son alta, cambio y baja.";
        if ((e.Casos ?? []).Count > MaxEnEvento || (e.Campos ?? []).Count > MaxEnEvento
            || (e.Usuarios ?? []).Count > MaxEnEvento || (e.Avisar ?? []).Count > MaxEnEvento)
            return $"Hasta {MaxEnEvento} casos de uso, columnas o usuarios en lo que escucha.";
        // Trailing asterisks are removed before measuring: "VENTA*" counts as 5 letters, while a
        // lone "*" trims to 0 and is rejected.
        if ((e.Casos ?? []).Any(x => string.IsNullOrWhiteSpace(x)
            || x.Trim().TrimEnd('*').Length is 0 or > MaxRama))
            return "Un caso de uso tiene hasta 20 letras (o su principio terminado en *).";
        if ((e.Campos ?? []).Any(x => !EsNombre(x)))
            return "Una columna no es válida.";
        if ((e.Contiene?.Length ?? 0) > 200)
            return "El texto que tiene que contener puede tener hasta 200 caracteres.";
        // Inclusive range 0 to 43200 minutes, which is 30 days.
        if (e.NoRepetirMinutos is < 0 or > MaxNoRepetirMinutos)
            return "La espera para no repetir puede ser de hasta 30 días.";
        // This field is optional, but when it is set it must pass the same name rule as a column.
        if (!string.IsNullOrWhiteSpace(e.NoRepetirPor) && !EsNombre(e.NoRepetirPor))
            return "«No repetir por» es el nombre de un dato del evento o de una columna de la consulta.";
        // User numbers must be between 1 and 32767, in both lists.
        if ((e.Usuarios ?? []).Any(u => u <= 0 || u > short.MaxValue)
            || (e.Avisar ?? []).Any(u => u <= 0 || u > short.MaxValue))
            return "Revisá los usuarios.";
        // A recording listener with no use case, user, text or query would fire on every
        // recording, so at least one of these filters is required.
        if (e.Oido == "grabacion" && (e.Casos ?? []).Count == 0
            && (e.Usuarios ?? []).Count == 0 && string.IsNullOrWhiteSpace(e.Contiene)
            && string.IsNullOrWhiteSpace(c.Consulta))
            return "Decí qué grabaciones escucha (sus casos de uso), de quién o con qué condición: "
                + "cualquier grabación salta todo el día.";
        return (e.Resumen?.Length ?? 0) > 300 ? "El resumen es demasiado largo." : null;
    }

    /// <summary>
    /// Un identificador suelto (tabla o columna) de un dato de eventos: nada de
    /// caracteres raros.
    /// </summary>
    private static bool EsNombre(string texto)
        => !string.IsNullOrWhiteSpace(texto) && texto.Trim().Length <= 63
           && texto.Trim().All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '$' || ch == '_');

    /// <summary>
    /// The audience enum is checked first. The inputs of the automation and of every attached item
    /// are then gathered so that one scan covers them all.
    /// </summary>
    static string? ValidarAudiencia(AutomatizacionConfigDTO c)
    {
        if (!System.Enum.IsDefined(c.Audiencia))
            return "Elegí a quién va.";
        var valores = (c.Entradas ?? []).Concat((c.Items ?? []).SelectMany(i => i.Entradas ?? [])).ToList();
        // Without an audience there is no recipient, so ESTADOCTA and any input bound to the
        // recipient are rejected.
        if (!EsMasiva(c))
            return c.Plantilla == "ESTADOCTA"
                ? "El resumen de cuenta sale a cada cliente o proveedor: elegilos en «A quién»."
                : (valores.Any(AtadaAlDestinatario)
                    ? "El informe tiene un dato atado al destinatario: mandalo a cada cliente, proveedor, vendedor o usuario, o elegí otro valor."
                    : null);
        // Mass sends are limited to the recipes in PlantillasPorDestinatario.
        if (!PlantillasPorDestinatario.Contains(c.Plantilla))
            return "Esta receta no se manda a cada destinatario: va a los mails que escribas.";
        if (c.Plantilla == "ESTADOCTA" && !EsACuentas(c))
            return "El resumen de cuenta sale a clientes o proveedores.";
        // DestinatarioCodigo is allowed only for Clientes and Proveedores.
        if (!EsACuentas(c) && valores.Any(e => e.Valor == AutomatizacionValorEntrada.DestinatarioCodigo))
            return "El código de cuenta sólo existe para clientes y proveedores: usá el número del destinatario.";
        // Every attachment must be an INFORME, because a cube is not per recipient.
        if ((c.Items ?? []).Any(i => i.Tipo != "INFORME"))
            return "Para mandarlo a cada uno, los adjuntos tienen que ser informes (un cubo sería el mismo para todos).";
        // A negative seller is always rejected, and a positive one only for account audiences.
        // Zero passes for any audience.
        if (c.Vendedor < 0 || c.Vendedor > 0 && !EsACuentas(c))
            return "El filtro por vendedor es sólo para clientes o proveedores.";
        if ((c.Elegidos ?? []).Count > MaxElegidos || (c.Excluidos ?? []).Count > MaxElegidos)
            return $"Se pueden elegir o excluir a mano hasta {MaxElegidos:N0}: para más, usá los filtros.";
        return null;
    }

    /// <summary>El valor de un campo que cada destinatario completa con su propio dato.</summary>
    public static bool AtadaAlDestinatario(AutomatizacionEntradaDTO e)
        => e.Valor is AutomatizacionValorEntrada.Destinatario or AutomatizacionValorEntrada.DestinatarioCodigo;

    /// <summary>Si esta automatización usa un período.</summary>
    public static bool UsaPeriodo(AutomatizacionConfigDTO c)
        => c.Plantilla is "CUBO" or "ALERTACUBO" or "ESTADOCTA"
           || (c.Entradas ?? []).Any(AtadaAlPeriodo)
           || (c.Plantilla is "COMBINADO" or "LIBRE")
              && (c.Items ?? []).Any(i => i.Tipo == "CUBO" || (i.Entradas ?? []).Any(AtadaAlPeriodo));

    /// <summary>
    /// This covers both ends of the period, Desde and Hasta.
    /// </summary>
    static bool AtadaAlPeriodo(AutomatizacionEntradaDTO e)
        => e.Valor is AutomatizacionValorEntrada.DesdePeriodo or AutomatizacionValorEntrada.HastaPeriodo;

    /// <summary>Recetas que se pueden mandar a cada destinatario.</summary>
    public static readonly string[] PlantillasPorDestinatario = ["INFORME", "LIBRE", "ESTADOCTA"];

    /// <summary>Los comodines del asunto y del mensaje.</summary>
    public static readonly (string Codigo, string Que)[] Variables =
    [
        ("{nombre}", "su nombre"),
        ("{codigo}", "su número de cuenta (o de vendedor o usuario)"),
        ("{saldo}", "su saldo pendiente de cuenta corriente"),
        ("{periodo}", "el período del envío"),
    ];

    /// <summary>Lo que dice en la tabla, por si a quién lo armó le queda la duda.</summary>
    public static string Descripcion(AutomatizacionConfigDTO c)
    {
        // With an event, only its summary is used: it is trimmed, its trailing dots are stripped
        // and one dot is added, so "Se vendió.." becomes "Se vendió.".
        if (c.Evento != null)
            return string.IsNullOrWhiteSpace(c.Evento.Resumen)
                ? "Cuando pasa algo." : c.Evento.Resumen.Trim().TrimEnd('.') + ".";
        var texto = Cubos.CuboEnvioAgenda.Descripcion(c);
        if (UsaPeriodo(c))
            return texto;
        // Sin período, sería mentira escribirlo.
        var corte = texto.LastIndexOf(", con ", System.StringComparison.Ordinal);
        // If the marker is missing (-1) or at position 0, the text is left unchanged.
        return corte > 0 ? texto[..corte] + "." : texto;
    }
}
