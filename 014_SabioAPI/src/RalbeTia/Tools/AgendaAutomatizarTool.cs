/*
 * Turns an agent's structured request into a saved agenda automation and handles listing, viewing,
 * testing, pausing, resuming and deleting automations. ExecuteAsync loads the user's catalog once
 * and passes it to every branch. Creating and editing both go through GuardarAsync, which runs
 * ArmarAsync, then ConfirmarAsync, and only then the service save. ArmarAsync fills a config in a
 * fixed order: recipe, plain fields, event, recipients (AQuienAsync), schedule (Horario), hour,
 * recipe-specific items (DeLaRecetaAsync), and last the shared validation. Before anything is
 * stored, sending to other people and deleting both need a one-click human confirmation keyed to
 * the exact request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.Cubos;
using SabioAPI.RalbeTia.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Las automatizaciones de la agenda: cubos, informes, el mail libre y los avisos armados, cada tanto
/// o una vez. La tool arma la configuración escuchando el pedido del usuario: sale solo, sin pasar por
/// la pantalla. Lo que sale a otras personas (todos los usuarios o los mails del destino) lo confirma
/// el usuario en Selrovik. Las pantallas están en Agenda › Automatizaciones y en Sabio IA › Automatizaciones.
/// </summary>
public sealed class AgendaAutomatizarTool(IAutomatizacionesService autos, IEleccionPendiente elecciones, SelrovikCanalTurno canal, SelrovikDespertador despertador)
    : IAgentTool
{
    /// <summary>
    /// The public name the agent calls; the descriptor reuses it as its Name.
    /// </summary>
    public const string ToolName = "agenda_automatizar";

    private const string ListaPlantillas = "selrovik | mi_dia | libre | cubo | informe | combinado | alerta_cubo | estado_cuenta | vigia | cheques_terceros | cheques_propios | certificado_arca | limite_credito | cae_pendiente | cumpleanos | usuarios_sin_uso | tickets_sin_respuesta | resumen_del_soporte";

    // lo que dice el pedido → el código de la receta
    private static readonly Dictionary<string, string> Plantillas = new(StringComparer.Ordinal)
    {
        ["mi dia"] = "MIDIA",
        ["midia"] = "MIDIA",
        ["libre"] = "LIBRE",
        ["mail"] = "LIBRE",
        ["desde cero"] = "LIBRE",
        ["cubo"] = "CUBO",
        ["informe"] = "INFORME",
        ["combinado"] = "COMBINADO",
        ["alerta cubo"] = "ALERTACUBO",
        ["alerta"] = "ALERTACUBO",
        ["estado cuenta"] = "ESTADOCTA",
        ["estado de cuenta"] = "ESTADOCTA",
        ["resumen de cuenta"] = "ESTADOCTA",
        ["resumen cuenta"] = "ESTADOCTA",
        ["vigia"] = "VIGIA",
        ["selrovik"] = "SELROVIK",
        ["encargo"] = "SELROVIK",
        ["encargo a selrovik"] = "SELROVIK",
        ["cheques terceros"] = "CHEQ3",
        ["cheques propios"] = "CHEQP",
        ["certificado arca"] = "CERTARCA",
        ["certificado"] = "CERTARCA",
        ["limite credito"] = "LIMITE",
        ["cae pendiente"] = "CAEPEND",
        ["cumpleanos"] = "CUMPLE",
        ["usuarios sin uso"] = "USRSINUSO",
        ["usuarios inactivos"] = "USRSINUSO",
        ["tickets sin respuesta"] = "CRMSINRESP",
        ["resumen del soporte"] = "CRMRESUMEN"
    };

    /// <summary>
    /// The arguments that reopen the schedule when an existing automation is edited. `hora` is left
    /// out on purpose because it is applied on its own after Horario, so changing only the hour
    /// keeps the frequency and days as they were.
    /// </summary>
    private static readonly string[] CamposDelHorario = ["frecuencia", "todos_los_dias", "dias", "dia_del_mes", "fecha"];

    /// <summary>
    /// The description and JSON schema the model reads to build its calls. The schema requires only
    /// `accion`; every other field is optional, and the code checks per action and per recipe which
    /// ones are really needed. Results are capped at 8,000 characters, with a 170-second timeout.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
        Las automatizaciones de la agenda: lo que sale solo por mail (y por WhatsApp si quiere), cada tanto o una vez, y
        los encargos que vos trabajás solo. listar | ver | crear | modificar | probar | pausar | activar | borrar. Armalas
        vos de punta a punta con lo que pidió: no lo mandes a la pantalla.

        Recetas (`plantilla`):
        - selrovik: un encargo que trabajás vos solo en cada turno, como una tarea programada. En `encargo` va el pedido
          completo, en palabras y para alguien que no estuvo en la charla: qué hacer, con qué datos y cómo se ve
          terminado («cada factura de proveedor que llegue en PDF a compras@, cargala contra su OC; lo que no cierre,
          marcalo y explicá la diferencia»). Cada corrida es una charla nueva suya, con sus permisos, y lo que haya que
          grabar lo dejás armado. `consulta` (opcional) es la condición: un SELECT que corre antes, sin IA; si no trae
          filas, no te despierta (úsala cuando el encargo sólo tiene sentido si hay algo: vencidos, pendientes). `para`
          y `por_whatsapp` son a quién más le llega el resultado (vacío = sólo en Selrovik). Una corrida sin nada para
          avisar (no encontró lo que busca: «avisame sólo si el ticket es de desarrollo») queda callada sola: no le
          llega ni suma una charla, y queda en las corridas de la automatización. El encargo dice qué buscar y qué
          contar cuando lo encuentra; no le pidas que conteste igual cuando no hay nada. `nombre` corto. Si pide algo
          que se repite y necesita criterio (no un aviso fijo), es esta receta. Por defecto lo que haya que grabar queda
          armado y le avisa para que lo confirme. Sólo si el usuario te dice que la próxima decidas vos (por ejemplo en
          la charla de una corrida: «la próxima cargalas vos si cierran con la OC»), `decide_solo` = su criterio, en sus
          palabras: grabás lo que lo cumple, dejás armado el resto y avisás qué hiciste. Si no pone condiciones («hacelo
          vos y listo»), el criterio es el encargo entero: «todo lo que pide el encargo, sin preguntar». No le agregues
          condiciones que no dijo. «Que vuelva a preguntarme» = `decide_solo` vacío.
          `termina_cuando` (cualquier receta): un SELECT que, cuando trae filas, quiere decir que ya no hace falta
          («todos los días reclamale hasta que pague» = el saldo de esa cuenta en cero). Se revisa antes de cada corrida o
          salto; si se cumplió, se apaga y le avisa. Probalo antes con la tool de SQL.
        - mi_dia: su agenda del día. libre: un mail que redactás vos (`asunto`, `mensaje`), con cubos o informes en
          `adjuntar`. cubo: un diseño en Excel (`diseno`, `periodo`). informe: un informe del sistema (`informe`,
          `formato`, `entradas`). combinado: varios cubos e informes en un mail (`adjuntar`). alerta_cubo: avisa si una
          medida de un diseño cae (o sube, `incluir_superados`) más de `porcentaje` contra el año anterior.
        - estado_cuenta: a cada cliente o proveedor su resumen de cuenta con el PDF (`a_cada`; `solo_pendientes` = sólo
          la deuda).
        - vigia: en `consulta` escribís un SELECT que trae lo que hay que avisar (lo que está mal o se pasó). Corre solo
          en cada turno, sin IA, y avisa sólo si trae filas, con la tabla y un Excel. Probala antes con la tool de SQL,
          nombrá las columnas para que se lean (AS "Cliente"), poné un `nombre` que diga qué vigila y, si corre
          seguido, `solo_si_cambia` para no repetir el mismo aviso. Si cuando salta conviene que lo mires vos (buscar
          la causa, proponer qué hacer), `que_haga_selrovik`: además del aviso, lo retomás en esta charla con lo que
          encontró.
        - avisos armados: cheques_terceros, cheques_propios, certificado_arca, limite_credito (`porcentaje`,
          `incluir_superados`), cae_pendiente, cumpleanos, usuarios_sin_uso (`horizonte` = días),
          tickets_sin_respuesta (`horizonte` = horas), resumen_del_soporte (`horizonte` = días).

        A quién: `para` (mails; default el suyo) o `a_cada` (clientes | proveedores | vendedores | usuarios: a cada uno
        le llega lo suyo; sólo libre, informe y estado_cuenta). Filtros de `a_cada`: `vendedor`, `solo_con_saldo`,
        `cuentas` (sólo ésas, por código o nombre), `excluir`, y `consulta`: un SELECT cuya primera columna es el NUMINT
        de la cuenta (o el número del vendedor o usuario): sólo les llega a ésos, y cada otra columna se usa como
        {columna} en `asunto` y `mensaje`, además de {nombre} {codigo} {saldo} {periodo}. Ej.: "a los clientes que
        deben más de 500.000, mandales su resumen" = estado_cuenta + a_cada clientes + consulta con el NUMINT de ésos.

        Cuándo: `frecuencia` diaria (lunes a viernes salvo `todos_los_dias`) | semanal (`dias`) | mensual
        (`dia_del_mes`) | una_vez (`fecha`); `hora` (default 08:00).

        Cuando pasa algo (vigia u selrovik): `evento` en vez del horario, para lo que tiene que saltar en el momento. Oídos:
        - grabacion: lo que queda en LOGS (casi todo: cada comprobante con su código, cambios de estado, anulaciones,
          permisos, Búho; también lo que graba el escritorio viejo). `casos` = los CASOUS (buscalos con SQL en LOGS de
          los últimos días y su nombre en USECASE.DESCRI; «COMPRO-*» = todos los que empiezan así). Además deja el
          sistema: INGRESO (entró; IP y dispositivo en OBSERV), INGRESOMAL (clave incorrecta o deshabilitado),
          CLAVEUSADA (pasó un aviso con clave), CLAVEMAL (clave de autorización mal tipeada), AVISOACEPT (aceptó un
          aviso al grabar) y ERRPORTAL (se cayó una pantalla). Y lo que llega de afuera: MAILNUEVO (entró un mail a un
          buzón de la Agenda: de quién, asunto, buzón y id en OBSERV para mail_leer; el dominio en PKTEXT; a nombre
          del dueño del buzón), MAILSINPER (una cuenta de mail perdió el permiso), TNPEDIDO (pedido de Tiendanube),
          TNERROR (algo de Tiendanube que falló o la tienda suspendida), WAMENSAJE (entró un WhatsApp o mensaje de
          redes: contacto y texto en OBSERV, teléfono en PKTEXT), WAFALLA (un WhatsApp rebotó o se desconectó la
          cuenta), CRMENCUEST (encuesta de cierre de un ticket: puntaje 1, 3 o 5 en PKNUME), HAYEKVOTO (un 👎 a Selrovik con
          el comentario), HAYEKFALLA (un turno de Selrovik que se cortó), CUPOIA (cupo de IA del mes al 80 % o agotado;
          el % en PKNUME), BUHOEQUIPO (equipo de Búho con batería baja, % en PKNUME, o sin señal) y PROCESOMAL (un
          proceso de fondo que falló: la sincronización con Mercado Libre). Los de la tienda, el cupo, los WhatsApp y
          los procesos quedan a nombre del sistema (el primer root): no filtres esos por `usuarios`.
        - falla: una grabación que falló (la API la deja en LOGS como FALLOGRABA: la pantalla en PKTEXT y el error en
          OBSERV). `casos` = las pantallas: el código del caso de uso del menú (USECASE.CODIGO, por ejemplo el de
          «Pedidos Clientes»), no el del comprobante. Escuchar las de otros usuarios lo puede Seguridad o un root.
        - tabla: alta, cambio o baja en una tabla (`tabla`, `operaciones`, `campos` que cambiaron).
        Filtros: `usuarios` (nombres o números), `contiene` (en el detalle). La condición fina es `consulta`: un SELECT
        con los datos del evento como parámetros (grabación y falla: :NUMERO :CASOUS :USUARIO :PKNUME :PKTEXT :OBSERV
        :FECHA; tabla: :COLUMNA con el valor de la fila, :ANTES_COLUMNA en un cambio, :OPERACION, :USUARIO). Si no trae
        filas, no salta: así se arma una ventana («dos pedidos de un renglón del mismo cliente en 5 minutos» = contar en
        la consulta los de esa cuenta entre :FECHA menos 5 minutos y :FECHA; las fechas llegan como TIMESTAMP). Una columna AVISAR (número de usuario o mail) suma a
        quién le llega en ese caso («el vendedor de ese cliente»). `no_repetir_minutos` + `no_repetir_por` (un dato del
        evento o una columna de la consulta) frenan el mismo aviso seguido. `avisar` = usuarios a los que les llega al
        teléfono (y por WhatsApp con `por_whatsapp`); `para`, mails. Un vigía avisa con el detalle; un encargo arranca
        tu corrida con el evento. Al crearla o cambiarla, la tool la corre contra los últimos 30 días y te dice en cuántos
        eventos hubiera saltado, con ejemplos: contáselo (`probar` hace lo mismo sin crearla). LOGS llega en unos
        segundos y trae también lo del escritorio viejo; una tabla, sólo lo que pasa por la API (portal, escritorio
        nuevo, Búho, la tienda y vos).

        Si el pedido de un encargo es vago (falta cuándo o qué hacer con lo que encuentra), preguntalo con `elegir`, con
        opciones para tocar y la recomendada primero; nunca una lista de preguntas en el texto. Asignarlo a otra persona o
        mostrarlo en el menú se hace en Selrovik › Automatizaciones, con «Cambiar paso a paso»: lo hace Seguridad o el supervisor.

        Lo que sale a otras personas (mails que no son el suyo, o a_cada) lo confirma el usuario con un clic: la tool
        te rechaza y te dice qué pasarle a `elegir`; borrar también. `probar` le manda una prueba sólo a su mail (en un
        encargo, corre ya una vez en una charla nueva y te da el link): de
        una que existe (`codigo`) o de una sin crear (los mismos datos que crear). Antes de un envío a cada cliente,
        probala. `modificar`: `codigo` y sólo lo que cambia. Tu respuesta: una línea con qué quedó y el link.
        """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = AgendaToolComun.Campo("string", "listar | ver | crear | modificar | probar | pausar | activar | borrar."),
                ["codigo"] = AgendaToolComun.Campo("string", "La automatización (ver, modificar, probar, pausar, activar, borrar): el código o el nombre de listar."),
                ["plantilla"] = AgendaToolComun.Campo("string", "Crear: selrovik | mi_dia | libre | cubo | informe | combinado | alerta_cubo | estado_cuenta | vigia | cheques_terceros | cheques_propios | certificado_arca | limite_credito | cae_pendiente | cumpleanos | usuarios_sin_uso | tickets_sin_respuesta | resumen_del_soporte."),
                ["nombre"] = AgendaToolComun.Campo("string", "Nombre corto (en un vigía, qué vigila: va en el asunto)."),

                ["frecuencia"] = AgendaToolComun.Campo("string", "diaria | semanal | mensual | una_vez."),
                ["todos_los_dias"] = AgendaToolComun.Campo("boolean", "Diaria: también sábado y domingo."),
                ["dias"] = AgendaToolComun.Textos("Semanal: los días (\"lunes\", \"jueves\")."),
                ["dia_del_mes"] = AgendaToolComun.Campo("integer", "Mensual: 1 a 31."),
                ["fecha"] = AgendaToolComun.Campo("string", "Una vez: el día, como lo dijo o yyyy-MM-dd."),
                ["hora"] = AgendaToolComun.Campo("string", "HH:mm. Default 08:00."),

                ["para"] = AgendaToolComun.Campo("string", "Mails separados por coma. Default: el del usuario."),
                ["a_cada"] = AgendaToolComun.Campo("string", "clientes | proveedores | vendedores | usuarios: a cada uno lo suyo. mails = vuelve a `para`."),
                ["vendedor"] = AgendaToolComun.Campo("string", "a_cada clientes/proveedores: sólo los de este vendedor (nombre o número; \"todos\" lo saca)."),
                ["solo_con_saldo"] = AgendaToolComun.Campo("boolean", "a_cada clientes/proveedores: sólo los que tienen saldo en la cuenta corriente."),
                ["solo_pendientes"] = AgendaToolComun.Campo("boolean", "estado_cuenta: sólo los comprobantes con saldo (la deuda), no todos los movimientos."),
                ["cuentas"] = AgendaToolComun.Textos("a_cada: sólo a éstos (códigos o nombres). Vacío = a todos los que cumplen los filtros."),
                ["excluir"] = AgendaToolComun.Textos("a_cada: a éstos no (códigos o nombres)."),
                ["consulta"] = AgendaToolComun.Campo("string", "SQL de sólo lectura. vigia: lo que se vigila. selrovik: la condición (sin filas, no corre). a_cada: el filtro (primera columna = NUMINT o número del destinatario). Vacío = sacarla."),
                ["encargo"] = AgendaToolComun.Campo("string", $"selrovik: el pedido completo que trabajás en cada corrida (hasta {4000:N0} caracteres)."),
                ["decide_solo"] = AgendaToolComun.Campo("string", $"selrovik: sólo si el usuario te lo pidió, el criterio con que grabás vos lo que lo cumple, en sus palabras (sin condiciones = «todo lo que pide el encargo, sin preguntar»; hasta {1000:N0} caracteres). Vacío = vuelve a dejar todo armado para confirmar."),
                ["termina_cuando"] = AgendaToolComun.Campo("string", "SQL de sólo lectura: cuando trae filas, ya no hace falta y se apaga sola avisando («hasta que pague»). Vacío = sacarlo."),
                ["solo_si_cambia"] = AgendaToolComun.Campo("boolean", "vigia: avisa sólo si cambian los casos (la primera columna: uno nuevo o uno que se resolvió), no si se mueven sus números. Con que_haga_selrovik va en true salvo que digas false."),

                ["asunto"] = AgendaToolComun.Campo("string", "El asunto (en libre, obligatorio; en las demás, opcional)."),
                ["mensaje"] = AgendaToolComun.Campo("string", "libre: el texto del mail. En las demás, una línea arriba de lo que manda."),
                ["diseno"] = AgendaToolComun.Campo("string", "cubo / alerta_cubo: nombre o número del diseño."),
                ["periodo"] = AgendaToolComun.Campo("string", "ayer | semana_anterior | mes_en_curso | mes_anterior | anio_en_curso | ultimos_7_dias | ultimos_30_dias | ultimos_12_meses | anio_anterior | trimestre_anterior."),
                ["informe"] = AgendaToolComun.Campo("string", "informe: nombre o número del informe."),
                ["formato"] = AgendaToolComun.Campo("string", "informe: pdf | excel."),
                ["entradas"] = new JsonObject { ["type"] = "object", ["description"] = "informe: los datos que pide el informe ({ \"Fecha desde\": \"desde\" }). Valores: desde | hasta (el período) | destinatario | codigo (el de cada destinatario) | defecto | un valor fijo." },
                ["adjuntar"] = AgendaToolComun.Textos("libre / combinado: \"cubo: <diseño>\" o \"informe: <informe>\" (\"informe: Saldos (excel)\"). Reemplaza los que tenía."),

                ["horizonte"] = AgendaToolComun.Campo("integer", "Avisos: días (u horas en tickets_sin_respuesta)."),
                ["porcentaje"] = AgendaToolComun.Campo("integer", "limite_credito / alerta_cubo: el porcentaje."),
                ["incluir_superados"] = AgendaToolComun.Campo("boolean", "limite_credito: también los que ya lo pasaron. alerta_cubo: también si sube."),
                ["solo_si_hay_algo"] = AgendaToolComun.Campo("boolean", "Sólo sale si hay datos (avisos y vigías, por default)."),
                ["por_whatsapp"] = AgendaToolComun.Campo("boolean", "Además del mail, le llega por WhatsApp (al celular que vinculó a Selrovik). Si el pedido llegó por WhatsApp ya va en true."),
                ["activa"] = AgendaToolComun.Campo("boolean", "modificar: prenderla o pausarla."),
                ["que_haga_selrovik"] = AgendaToolComun.Campo("string", "vigia: qué querés hacer vos cuando salte (lo retomás en esta charla con lo que encontró): «fijate la causa y proponé qué hacer». Vacío = sólo el aviso."),
                ["evento"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "vigia / selrovik: que salte cuando pasa algo, en vez de a una hora. {} = vuelve al horario.",
                    ["properties"] = new JsonObject
                    {
                        ["oido"] = AgendaToolComun.Campo("string", "grabacion | falla | tabla."),
                        ["casos"] = AgendaToolComun.Textos("grabacion: los CASOUS de LOGS (exactos o el principio con *). falla: las pantallas. Vacío = cualquiera."),
                        ["tabla"] = AgendaToolComun.Campo("string", "tabla: su nombre."),
                        ["operaciones"] = AgendaToolComun.Textos("tabla: alta | cambio | baja. Vacío = las tres."),
                        ["campos"] = AgendaToolComun.Textos("tabla, en un cambio: sólo si cambió alguna de estas columnas."),
                        ["usuarios"] = AgendaToolComun.Textos("Sólo lo que hicieron estos usuarios (nombre, usuario o número)."),
                        ["contiene"] = AgendaToolComun.Campo("string", "El detalle (lo que dice LOGS, el error) tiene que contener esto."),
                        ["no_repetir_minutos"] = AgendaToolComun.Campo("integer", "No avisar de nuevo por lo mismo en estos minutos (1440 = un día). 0 = cada vez."),
                        ["no_repetir_por"] = AgendaToolComun.Campo("string", "Qué es «lo mismo»: un dato del evento o una columna de la consulta (CUENTA, USUARIO…). Vacío = cualquier evento."),
                        ["avisar"] = AgendaToolComun.Textos("Usuarios del ERP a los que les llega (nombre, usuario o número). Vacío = el usuario.")
                    }
                }
            },
            ["required"] = new JsonArray("accion")
        },
        Category = ToolCategory.Write,
        RequiredCapability = "agent.usar",
        Grupo = GruposDeTools.Automatizaciones,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8_000, TimeoutSeconds: 170)
    };

    /// <summary>
    /// Short progress label shown while the call runs. Any action that is not list, view, create or
    /// test (modify, pause, delete, unknown) falls into the generic "changing" label.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => AgendaToolComun.Normal(ToolArguments.GetString(arguments, "accion")) switch
        {
            "listar" or "ver" => "Mirando tus automatizaciones",
            "crear" => "Armando la automatización",
            "probar" => "Mandándote una prueba",
            _ => "Cambiando la automatización"
        };

    /// <summary>
    /// Dispatches by `accion`. The guards run in order: read-only actions are allowed while
    /// consulting another company, the catalog is loaded once, listing returns early, automated
    /// task runs may only view, and create or test-without-code skip the lookup. Every remaining
    /// action needs an existing automation resolved by Buscar.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var accion = AgendaToolComun.Normal(ToolArguments.GetString(arguments, "accion"));
        // Only `listar` and `ver` pass when the turn is looking at another company; every action
        // that writes is refused before the catalog is even read.
        if (accion is not ("listar" or "ver") && context.Principal.ConsultaOtraEmpresa)
            return ToolResult.Error("Este turno está consultando otra empresa. Las automatizaciones se manejan en la empresa de la sesión.");

        // The catalog carries the user's automations, the available recipes with their options,
        // the user's mail and permissions. Every later step reads from this single snapshot.
        var cat = await autos.ObtenerAsync();
        if (!cat.Success)
            return ToolResult.Error(cat.Error?.Detail ?? "No se pudieron abrir las automatizaciones.");
        // Trimmed but kept in its original case: Buscar compares codes case-insensitively and
        // titles through normalization.
        var codigo = ToolArguments.GetString(arguments, "codigo")?.Trim();

        if (accion == "listar")
            return Listar(cat);
        // una corrida automática no cambia la receta: ni sobre sí misma ni sobre ninguna (va a Automatizaciones)
        if (accion != "ver" && SelrovikEncargos.EsCorrida(context.Emitter.TurnId))
            return ToolResult.Error("Estás en una corrida automática de un encargo: desde acá no se crean, cambian, corren ni borran automatizaciones. Si hace falta, decilo en tu respuesta y que la persona lo pida.");
        if (accion == "crear")
            return await GuardarAsync(arguments, cat, null, context);
        // Testing with no `codigo` means testing an automation that does not exist yet, built from
        // the same fields as `crear`. With a code it falls through to the lookup below.
        if (accion == "probar" && string.IsNullOrEmpty(codigo))
            return await ProbarAsync(arguments, cat, null, context, cancellationToken);

        // Besides the documented verbs, `cambiar`, `prender` and `apagar` are accepted as
        // synonyms. They are handled below as modify, activate and pause.
        if (accion is not ("ver" or "modificar" or "cambiar" or "activar" or "prender" or "probar" or "pausar" or "apagar" or "borrar"))
            return ToolResult.Error("`accion`: listar | ver | crear | modificar | probar | pausar | activar | borrar.");
        // Buscar returns either the automation or a message explaining why none was picked
        // (missing code, no match, or several matches).
        var (existente, falta) = Buscar(cat, codigo);
        if (existente is null)
            return ToolResult.Error(falta);
        // los que trabaja con la Agenda pero no administran la empresa arman las de Selrovik; de las demás
        // (cubos, informes, mails) miran y no tocan
        if (accion != "ver" && SinAgenda(existente.Config.Plantilla, context) is { } sinAgenda)
            return ToolResult.Error(sinAgenda);

        switch (accion)
        {
            case "ver":
                return Ver(existente);
            case "modificar" or "cambiar":
                return await GuardarAsync(arguments, cat, existente, context);
            case "probar":
                return await ProbarAsync(arguments, cat, existente, context, cancellationToken);
            // Deleting is irreversible, so it first asks the person to confirm. The key includes
            // the automation's code, so each automation has its own confirmation. A non-null
            // result is the pending request handed back to the agent, and nothing is deleted on
            // that call.
            case "borrar":
            {
                var pedido = ConfirmacionHumana.Exigir(elecciones, context, "agenda_automatizar:borrar:" + existente.Codigo,
                    "borrar la automatización «" + existente.Titulo + "» (no se deshace, pausarla sí)");
                if (pedido is not null)
                    return pedido;
                var borrada = await autos.EliminarAsync(existente.Codigo);
                return borrada.Success
                    ? ToolResult.Ok("Borrada «" + existente.Titulo + "».")
                    : ToolResult.Error(borrada.Error?.Detail ?? "No se pudo borrar.");
            }
            // Covers activate, prender, pausar and apagar. Only `activar` and `prender` turn it
            // on; the two pause verbs send Activo = false.
            default:
            {
                var prender = accion is "activar" or "prender";
                var resp = await autos.ActivarAsync(new AutomatizacionActivarRequestDTO { Codigo = existente.Codigo, Activo = prender });
                return resp.Success
                    ? ToolResult.Ok($"«{existente.Titulo}» quedó {(prender ? "prendida" : "pausada")}. Link: {Link(existente)}")
                    : ToolResult.Error(resp.Error?.Detail ?? "No se pudo.");
            }
        }
    }

    /// <summary>
    /// One line per automation with code, title, detail, schedule, recipients and on/off state.
    /// When the catalog marks it as not applicable, that reason replaces the last-result text.
    /// </summary>
    private static ToolResult Listar(AutomatizacionesDTO cat)
    {
        if (cat.Automatizaciones.Count == 0)
            return ToolResult.Ok("No tiene automatizaciones. Se crean con accion crear.");
        var sb = new System.Text.StringBuilder("Sus automatizaciones:\n");
        foreach (var a in cat.Automatizaciones)
        {
            sb.Append($"- {a.Codigo} · «{a.Titulo}» · {a.Detalle} · {AutomatizacionReglas.Descripcion(a.Config)} · {Destino(a.Config)} · ")
                .Append(a.Config.Activo ? "prendida" : "pausada");
            // NoAplica takes precedence: an automation that cannot currently send shows why,
            // instead of its last run result.
            if (a.NoAplica is not null) sb.Append(" · NO SALE: ").Append(a.NoAplica);
            else if (!string.IsNullOrWhiteSpace(a.Estado.Resultado)) sb.Append(" · última vez: ").Append(a.Estado.Resultado);
            sb.Append('\n');
        }
        sb.Append("\nSi las mostrás, sin los códigos. El detalle de una (consulta, filtros, historial): accion ver.");
        // The count is also returned as structured data, separate from the text the model relays.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["automatizaciones"] = cat.Automatizaciones.Count });
    }

    /// <summary>
    /// Builds the full detail of one automation. What it "sends" depends on the kind: a SELROVIK
    /// recipe shows its task text, an event-driven one describes the alert, and any other shows the
    /// catalog detail. The query label also changes by recipe, because the same Consulta field
    /// means "what is watched", "the precondition" or "who receives" depending on it.
    /// </summary>
    private static ToolResult Ver(AutomatizacionDTO a)
    {
        var c = a.Config;
        var sb = new System.Text.StringBuilder();
        sb.Append($"«{a.Titulo}» ({a.Codigo}, receta {c.Plantilla}) · {(c.Activo ? "prendida" : "pausada")}\n");
        if (c.Plantilla == "SELROVIK")
            sb.Append($"Encargo:\n{c.Encargo}\n");
        else if (c.Evento is not null)
            sb.Append("Qué manda: el aviso con lo que pasó y su detalle completo (en una falla, la pantalla, el error y lo que se quiso grabar), y la tabla de la consulta si tiene.\n");
        else
            sb.Append($"Qué manda: {a.Detalle}\n");
        sb.Append($"Cuándo: {AutomatizacionReglas.Descripcion(c)}\nA quién: {Destino(c)}\n");
        if (!string.IsNullOrWhiteSpace(c.Asunto)) sb.Append($"Asunto: {c.Asunto}\n");
        if (!string.IsNullOrWhiteSpace(c.Mensaje)) sb.Append($"Mensaje: {c.Mensaje}\n");
        if (!string.IsNullOrWhiteSpace(c.Consulta))
            sb.Append((c.Plantilla is "VIGIA" ? "Consulta que vigila" : c.Plantilla is "SELROVIK" ? "Condición (corre antes, sin IA; sin filas no corre)" : "Consulta que elige a quién le llega")).Append($":\n{c.Consulta}\n");
        if (c.Plantilla == "SELROVIK")
            sb.Append(string.IsNullOrWhiteSpace(c.DecideSolo) ? "Lo que hay que grabar: lo deja armado y avisa para que lo confirmen.\n" : $"Decide sola: graba lo que cumple «{c.DecideSolo}», deja armado el resto y avisa qué hizo.\n");
        if (!string.IsNullOrWhiteSpace(c.TerminaCuando))
            sb.Append($"Termina sola cuando esto trae filas:\n{c.TerminaCuando}\n");
        if (c.SoloSiHayAlgo) sb.Append("Sale sólo si hay algo.\n");
        if (c.SoloSiCambia) sb.Append("Avisa sólo si cambió desde la vez anterior.\n");
        if (c.Selrovik is { } hk) sb.Append($"Cuando salta, lo retomás en la charla «{hk.ChatTitulo ?? hk.ChatId}»: {hk.Instruccion}\n");
        if (c.PorWhatsApp) sb.Append("También por WhatsApp.\n");
        if (a.NoAplica is not null) sb.Append($"NO SALE: {a.NoAplica}\n");
        if (!a.Editable) sb.Append("La creó otro usuario: no la puede cambiar.\n");
        // The fire counter only makes sense for event-driven automations. The last fire time is
        // converted with CubosService.AhoraArgentina before formatting as day/month hour:minute,
        // and "-" is shown when there is none.
        if (c.Evento is not null)
            sb.Append(a.Estado.Veces is 0 ? "Todavía no saltó.\n"
                : $"Saltó {a.Estado.Veces} {(a.Estado.Veces == 1 ? "vez" : "veces")}; la última, el " + (a.Estado.UltimoSalto is { } u ? CubosService.AhoraArgentina(u).ToString("dd/MM HH:mm", AgendaToolComun.Ar) : "-") + ".\n");
        // Shows at most the six history entries in the order the catalog lists them. A run still
        // in progress reads "trabajando" regardless of its Ok flag, and entries tied to a chat get
        // a link to that run.
        if (a.Estado.Historial.Count > 0)
        {
            sb.Append("Últimas veces:\n");
            foreach (var h in a.Estado.Historial.Take(6))
                sb.Append($"- {(!h.EnCurso ? (h.Ok ? "ok" : "falló") : "trabajando")}: {h.Texto}" + (h.ChatId is null ? "\n" : " (corrida: " + LinkCorrida(h.ChatId) + ")\n"));
        }
        sb.Append("Link: ").Append(Link(a));
        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>
    /// Resolves `codigo` in two tiers. An exact code match, ignoring case, wins. Otherwise it takes
    /// the single automation whose normalized title contains the normalized text. With several
    /// title matches it returns null and lists up to eight of them, so the agent can retry with a
    /// code.
    /// </summary>
    private static (AutomatizacionDTO? A, string Falta) Buscar(AutomatizacionesDTO cat, string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return (null, "Falta `codigo`: listalas y usá el código (o el nombre).");
        // The switch yields an automation only for exactly one title match. For example, "ventas"
        // matching "Ventas diarias" and "Ventas del mes" gives null here and the ambiguity message
        // below.
        var encontrada = cat.Automatizaciones.FirstOrDefault(a => string.Equals(a.Codigo, codigo, StringComparison.OrdinalIgnoreCase))
            ?? cat.Automatizaciones.Where(a => (AgendaToolComun.Normal(a.Titulo) ?? string.Empty).Contains(AgendaToolComun.Normal(codigo) ?? string.Empty, StringComparison.Ordinal)).ToList() switch
            {
                { Count: 1 } uno => uno[0],
                { Count: > 1 } varias => null,
                _ => null
            };
        if (encontrada is not null)
            return (encontrada, null);
        // Repeats the title search to tell "nothing matched" from "several matched" for the error
        // text.
        var coincide = cat.Automatizaciones.Where(a => (AgendaToolComun.Normal(a.Titulo) ?? string.Empty).Contains(AgendaToolComun.Normal(codigo) ?? string.Empty, StringComparison.Ordinal)).ToList();
        return coincide.Count == 0
            ? (null, "No encontré esa automatización: listalas y usá el código.")
            : (null, $"«{codigo}» coincide con varias: {string.Join(", ", coincide.Take(8).Select(a => a.Titulo + " (" + a.Codigo + ")"))}. Usá el código.");
    }

    /// <summary>
    /// Shared path for create (existente null) and modify. The order matters: build and validate
    /// the config, ask for confirmation if it reaches other people, and only then save. A pending
    /// confirmation returns before the service is called, so nothing is stored until the person
    /// accepts.
    /// </summary>
    private async Task<ToolResult> GuardarAsync(JsonElement a, AutomatizacionesDTO cat, AutomatizacionDTO? existente, ToolExecutionContext context)
    {
        // A non-editable automation is refused before any argument is read. The message depends on
        // whether it has a Responsable (someone who works it) or was simply created by another
        // user.
        if (existente is not null && !existente.Editable)
            return ToolResult.Error(existente.Config.Responsable > 0
                ? "No la podés cambiar: la cambian quien la trabaja, Seguridad o un root."
                : "La creó otro usuario: la puede cambiar quien la creó (o un root).");
        var (config, falta) = await ArmarAsync(a, cat, existente?.Config, context);
        if (config is null)
            return ToolResult.Error(falta);
        // ConfirmarAsync returns null when no confirmation is needed or it was already given.
        // Anything else is the confirmation request and is returned as is.
        if (await ConfirmarAsync(config, cat, context, existente?.Codigo) is { } pedido)
            return pedido;
        var resp = await autos.GuardarAsync(new AutomatizacionGuardarRequestDTO { Codigo = existente?.Codigo, Config = config });
        if (!resp.Success || resp.Automatizacion is null)
            return ToolResult.Error(resp.Error?.Detail ?? "No se pudo guardar.");
        var guardada = resp.Automatizacion;
        var que = existente is null ? "Creada" : "Cambiada";
        // un vigía o un encargo por evento: lo probamos contra los últimos 30 días y
        // te decimos cuántas veces hubiera saltado, así sabés si está bien armada o si te avisa por cada ratito
        var prueba = string.Empty;
        // Only event-driven automations get this back-test right after saving. It uses
        // CancellationToken.None, so it is not cut by the caller's token, and a failed test just
        // leaves the summary without that part.
        if (guardada.Config.Evento is not null
            && await autos.ProbarAsync(new AutomatizacionGuardarRequestDTO { Codigo = guardada.Codigo, Config = guardada.Config }, CancellationToken.None) is { Success: true } p)
            prueba = "\n" + p.Mensaje + "\n";
        // The reply repeats the code so later pause, change or test calls can name it exactly. The
        // config's Activo decides whether it reads "y prendida" or "(pausada)".
        return ToolResult.Ok(
            $"{que}{(config.Activo ? " y prendida" : " (pausada)")}: «{guardada.Titulo}» · {guardada.Detalle} · {AutomatizacionReglas.Descripcion(config)} · {Destino(config)}. {resp.Mensaje}" +
            prueba +
            $" Link para verla o cambiarla: {Link(guardada)} (ponelo como link markdown). " +
            $"Para pausarla, cambiarla o probarla es con esta misma tool (código {guardada.Codigo}).",
            new Dictionary<string, object?> { ["automatizacion"] = guardada.Codigo });
    }

    /// <summary>Arma la configuración (nueva o sobre la que ya hay) con lo que pidió el usuario.</summary>
    private async Task<(AutomatizacionConfigDTO? Config, string Falta)> ArmarAsync(JsonElement a, AutomatizacionesDTO cat, AutomatizacionConfigDTO? anterior, ToolExecutionContext context)
    {
        // For an edit, `c` is a copy of the previous config made by writing it to JSON and reading
        // it back. Changes accumulate on the copy, and the stored automation is touched only if
        // GuardarAsync later saves it. Any field not present in the arguments keeps its previous
        // value.
        var nueva = anterior is null;
        var c = nueva ? new AutomatizacionConfigDTO { Activo = true } : AutomatizacionJson.Leer<AutomatizacionConfigDTO>(AutomatizacionJson.Escribir(anterior!)) ?? new AutomatizacionConfigDTO();

        // la receta no se cambia: para otra, se crea otra y se borra esta
        if (AgendaToolComun.Tiene(a, "plantilla"))
        {
            // The recipe text is normalized and underscores become spaces before the lookup. An
            // input whose normalized form is "alerta_cubo" is looked up as "alerta cubo" and maps
            // to ALERTACUBO, and "encargo" maps to SELROVIK.
            var clave = (AgendaToolComun.Normal(ToolArguments.GetString(a, "plantilla")) ?? string.Empty).Replace('_', ' ').Trim();
            if (!Plantillas.TryGetValue(clave, out var p))
                return (null, "`plantilla`: selrovik | mi_dia | libre | cubo | informe | combinado | alerta_cubo | estado_cuenta | vigia | cheques_terceros | cheques_propios | certificado_arca | limite_credito | cae_pendiente | cumpleanos | usuarios_sin_uso | tickets_sin_respuesta | resumen_del_soporte.");
            // Sending the same recipe again on an edit is accepted. Only a different one is
            // rejected.
            if (!nueva && p != c.Plantilla)
                return (null, "La receta no se cambia: creá otra automatización y borrá ésta.");
            c.Plantilla = p;
        }
        else if (nueva)
        {
            return (null, "Falta `plantilla`: selrovik | mi_dia | libre | cubo | informe | combinado | alerta_cubo | estado_cuenta | vigia | cheques_terceros | cheques_propios | certificado_arca | limite_credito | cae_pendiente | cumpleanos | usuarios_sin_uso | tickets_sin_respuesta | resumen_del_soporte.");
        }
        // Checked against the final recipe, so an edit without `plantilla` is still checked
        // against the stored one.
        if (SinAgenda(c.Plantilla, context) is { } sinAgenda)
            return (null, sinAgenda);
        // The recipe must exist in the catalog even for edits, because its options (cubes,
        // reports) and its EsAviso flag are read from it below. The applicability check, by
        // contrast, only applies to new automations.
        var plantilla = cat.Plantillas.FirstOrDefault(p => p.Codigo == c.Plantilla);
        if (plantilla is null)
            return (null, "Esa receta no está en esta instalación.");
        if (nueva && !plantilla.Aplica)
            return (null, plantilla.NoAplica ?? "Esa receta no se puede usar con este usuario.");

        if (AgendaToolComun.Tiene(a, "nombre"))
        {
            var nombre = ToolArguments.GetString(a, "nombre")?.Trim();
            // Names over 60 characters are rejected rather than cut. An empty name clears it back
            // to null.
            if (nombre?.Length > 60) return (null, $"`nombre` tiene {nombre.Length} caracteres y entran {60}: acortalo (el detalle va en el asunto o el mensaje).");
            c.Nombre = string.IsNullOrEmpty(nombre) ? null : nombre;
        }
        // If `activa` cannot be read as a boolean, the current state is kept.
        if (AgendaToolComun.Tiene(a, "activa"))
            c.Activo = ToolArguments.GetBool(a, "activa") ?? c.Activo;
        if (AgendaToolComun.Tiene(a, "asunto")) c.Asunto = ToolArguments.GetString(a, "asunto")?.Trim();
        if (AgendaToolComun.Tiene(a, "mensaje")) c.Mensaje = ToolArguments.GetString(a, "mensaje")?.Trim();
        // For consulta, encargo, decide_solo and termina_cuando, sending an empty string clears
        // the field (null), while leaving the key out keeps it.
        if (AgendaToolComun.Tiene(a, "consulta"))
        {
            var consulta = ToolArguments.GetString(a, "consulta")?.Trim();
            c.Consulta = string.IsNullOrEmpty(consulta) ? null : consulta;
        }
        if (AgendaToolComun.Tiene(a, "encargo"))
        {
            var encargo = ToolArguments.GetString(a, "encargo")?.Trim();
            c.Encargo = string.IsNullOrEmpty(encargo) ? null : encargo;
        }
        if (AgendaToolComun.Tiene(a, "decide_solo"))
        {
            var decide = ToolArguments.GetString(a, "decide_solo")?.Trim();
            c.DecideSolo = string.IsNullOrEmpty(decide) ? null : decide;
        }
        if (AgendaToolComun.Tiene(a, "termina_cuando"))
        {
            var termina = ToolArguments.GetString(a, "termina_cuando")?.Trim();
            c.TerminaCuando = string.IsNullOrEmpty(termina) ? null : termina;
        }
        if (AgendaToolComun.Tiene(a, "solo_si_cambia"))
            c.SoloSiCambia = ToolArguments.GetBool(a, "solo_si_cambia") ?? false;
        // A non-empty instruction ties the automation to the chat the request came from. That chat
        // comes from the despertador's capture of the current context, and the instruction is cut
        // to its first 500 characters. Without a chat id the request fails, so the follow-up can
        // only be set up from a portal chat.
        if (AgendaToolComun.Tiene(a, "que_haga_selrovik"))
        {
            var que = ToolArguments.GetString(a, "que_haga_selrovik")?.Trim();
            if (string.IsNullOrEmpty(que)) c.Selrovik = null;
            else
            {
                var origen = despertador.Capturar(context);
                if (origen is null || string.IsNullOrEmpty(origen.ChatId))
                    return (null, "Que lo revises vos cuando salte se arma desde una charla del portal; acá quedó sólo el aviso. Sacá `que_haga_selrovik`.");
                c.Selrovik = new AutomatizacionSelrovikDTO { ChatId = origen.ChatId, ChatTitulo = origen.ChatTitulo, SesionId = context.Emitter.SessionId, Instruccion = que.Length > 500 ? que[..500] : que };
                // Asking Selrovik to follow up turns `solo_si_cambia` on unless the caller set it
                // explicitly in the same call, so a frequent watcher does not reopen the chat with
                // the same cases every run.
                if (!AgendaToolComun.Tiene(a, "solo_si_cambia")) c.SoloSiCambia = true;
            }
        }
        // The event is merged over the previous one by EventoAsync. An empty object or null
        // removes it, which returns the automation to its schedule.
        if (AgendaToolComun.Tiene(a, "evento"))
        {
            var (ev, falta) = await EventoAsync(a.GetProperty("evento"), c.Evento);
            if (falta is not null) return (null, falta);
            c.Evento = ev;
        }
        // New automations take their default from the recipe: alert-type recipes (EsAviso) only
        // send when there is data. Edits without the key keep the current value.
        if (AgendaToolComun.Tiene(a, "solo_si_hay_algo"))
            c.SoloSiHayAlgo = ToolArguments.GetBool(a, "solo_si_hay_algo") ?? c.SoloSiHayAlgo;
        else if (nueva) c.SoloSiHayAlgo = plantilla.EsAviso;
        // By default a new automation also goes by WhatsApp when the request itself arrived on the
        // WhatsApp channel.
        if (AgendaToolComun.Tiene(a, "por_whatsapp"))
            c.PorWhatsApp = ToolArguments.GetBool(a, "por_whatsapp") ?? false;
        else if (nueva) c.PorWhatsApp = canal.WhatsApp;
        // An unreadable value keeps the current one, and the result is clamped. A horizon of 120
        // becomes 90, and a percentage of 0 becomes 1 or of 250 becomes 200.
        if (AgendaToolComun.Tiene(a, "horizonte"))
            c.Horizonte = Math.Clamp(ToolArguments.GetInt(a, "horizonte") ?? c.Horizonte, 0, 90);
        if (AgendaToolComun.Tiene(a, "porcentaje"))
            c.Porcentaje = Math.Clamp(ToolArguments.GetInt(a, "porcentaje") ?? c.Porcentaje, 1, 200);
        if (AgendaToolComun.Tiene(a, "incluir_superados"))
            c.IncluirSuperados = ToolArguments.GetBool(a, "incluir_superados") ?? false;
        if (AgendaToolComun.Tiene(a, "solo_pendientes"))
            c.SoloPendientes = ToolArguments.GetBool(a, "solo_pendientes") ?? false;

        // Recipients are resolved before the schedule and before the recipe's items. Among other
        // things this decides whether the send is per-recipient (EsMasiva), which later checks
        // depend on.
        if (await AQuienAsync(a, cat, c, nueva) is { } falla)
            return (null, falla);

        // A new event-driven automation with no explicit `para` ends with no mail recipients. This
        // clearing comes after AQuienAsync, which may already have filled in the user's own mail.
        if (nueva && c.Evento is not null && !AgendaToolComun.Tiene(a, "para")) c.Para = string.Empty;
        // New automations always get a full schedule with defaults. Edits rebuild it only when one
        // of the schedule fields was sent.
        if (nueva || CamposDelHorario.Any(x => AgendaToolComun.Tiene(a, x)))
            Horario(a, c, nueva);
        // When `hora` parses it is written back in hh:mm form. Otherwise a new automation starts
        // at 08:00 and an edit keeps its hour.
        if (AgendaToolComun.Hora(ToolArguments.GetString(a, "hora")) is { } hora)
            c.Hora = hora.ToString("hh\\:mm");
        else if (nueva) c.Hora = "08:00";

        if (await DeLaRecetaAsync(a, cat, c, nueva) is { } problema)
            return (null, problema);

        // Recipe checks run before the shared rules in AutomatizacionReglas.Validar, so the more
        // specific message is returned first. Only a config that passes both is handed back.
        return AutomatizacionReglas.Validar(c) is { } mal ? (null, mal) : (c, null);
    }

    /// <summary>A quién va: los mails de `para` y a_cada (clientes, proveedores, vendedores o usuarios).</summary>
    private async Task<string?> AQuienAsync(JsonElement a, AutomatizacionesDTO cat, AutomatizacionConfigDTO c, bool nueva)
    {
        // Maps `a_cada` to an audience. "mails", "nadie", "para" or empty go back to plain `para`
        // sending, and any other word is an error.
        if (AgendaToolComun.Tiene(a, "a_cada"))
        {
            var audiencia = AgendaToolComun.Normal(ToolArguments.GetString(a, "a_cada")) switch
            {
                "clientes" or "cliente" => (AutomatizacionAudiencia?)AutomatizacionAudiencia.Clientes,
                "proveedores" or "proveedor" => AutomatizacionAudiencia.Proveedores,
                "vendedor" or "vendedores" => AutomatizacionAudiencia.Vendedores,
                "usuarios" or "usuario" => AutomatizacionAudiencia.Usuarios,
                "mails" or "nadie" or "para" or "" => AutomatizacionAudiencia.Ninguna,
                _ => (AutomatizacionAudiencia?)null
            };
            if (audiencia is null) return "`a_cada`: clientes | proveedores | vendedores | usuarios (o mails para volver a `para`).";
            // Switching to a different audience drops the chosen, excluded and seller filters,
            // since their ids belong to the old audience. Sending the same audience again keeps
            // them.
            if (audiencia != c.Audiencia) { c.Elegidos = []; c.Excluidos = []; c.Vendedor = 0; }
            c.Audiencia = audiencia.Value;
        }
        // SELROVIK tasks are the exception in several rules here: they get no default mail, may
        // have no recipient at all, and cannot be sent to each account.
        var encargo = c.Plantilla == "SELROVIK";
        // An explicit `para` always replaces the list, even with an empty value. A new, non-mass,
        // non-task automation defaults to the user's own mail from the catalog.
        if (AgendaToolComun.Tiene(a, "para"))
            c.Para = ToolArguments.GetString(a, "para")?.Trim() ?? string.Empty;
        else if (nueva && !AutomatizacionReglas.EsMasiva(c) && !encargo)
            c.Para = cat.MiMail ?? string.Empty;
        // Outside per-recipient sending, a missing mail is an error except for Selrovik tasks, which
        // can stay with no recipient and only notify inside Selrovik.
        if (!AutomatizacionReglas.EsMasiva(c))
            return string.IsNullOrWhiteSpace(c.Para) && !encargo ? "El usuario no tiene mail cargado: pedile a quién mandarla (`para`)." : null;
        // Reaching this line means the config is per-recipient, which a SELROVIK task cannot be.
        if (encargo) return "Un encargo no se manda a cada cliente: lo trabajás vos. Sacá `a_cada`.";
        // Per-recipient sending also needs the catalog's PuedeEnvioMasivo permission, checked on
        // every create or edit that reaches this point.
        if (!cat.PuedeEnvioMasivo) return "Para mandarla a cada uno hace falta el permiso «Agenda: envíos a cada cliente, proveedor, vendedor o usuario»: lo da el administrador en Seguridad.";
        if (AgendaToolComun.Tiene(a, "vendedor"))
        {
            var vend = ToolArguments.GetString(a, "vendedor")?.Trim() ?? string.Empty;
            if (AgendaToolComun.Normal(vend) is "" or "todos" or "0") c.Vendedor = 0;
            else
            {
                var (v, pista) = Elegir(cat.Vendedores, vend, "vendedor");
                if (v is null) return pista;
                c.Vendedor = v.Numero;
            }
        }
        if (AgendaToolComun.Tiene(a, "solo_con_saldo"))
            c.SoloConSaldo = ToolArguments.GetBool(a, "solo_con_saldo") ?? false;
        // The account pickers only run when the call names accounts to include or exclude, because
        // resolving them costs a service call.
        if (!AgendaToolComun.Tiene(a, "cuentas") && !AgendaToolComun.Tiene(a, "excluir"))
            return null;
        // las cuentas (o los usuarios) se eligen entre los que reciben con los filtros actuales,
        // sin contar las elegidas ni las excluidas de antes
        var probada = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(AutomatizacionJson.Escribir(c))!;
        probada.Elegidos = []; probada.Excluidos = [];
        // The audience is computed from a copy with the old chosen and excluded lists emptied.
        // That way names are resolved against everyone who passes the current filters, not only
        // against the earlier selection.
        var aud = await autos.AudienciaAsync(new AutomatizacionGuardarRequestDTO { Config = probada });
        if (!aud.Success)
            return aud.Error?.Detail ?? "No se pudo leer a quiénes les llega.";
        // Includes are resolved first. If an include fails, its message is returned and the
        // exclusions are not applied.
        return
            Cuentas(a, "cuentas", ids => c.Elegidos = ids, aud) ??
            Cuentas(a, "excluir", ids => c.Excluidos = ids, aud);
    }

    /// <summary>Resuelve los pedidos de <paramref name="campo"/> contra los que podrían recibir el envío.</summary>
    private static string? Cuentas(JsonElement a, string campo, Action<List<int>> poner, AutomatizacionAudienciaDTO aud)
    {
        // Each request must match exactly one candidate. A number is compared with the candidate's
        // Codigo, and anything else is a normalized substring of its Nombre. The value stored is
        // the candidate's Id, not the code. The first request that fails stops the loop and the
        // field is left unchanged.
        if (!AgendaToolComun.Tiene(a, campo)) return null;
        var ids = new List<int>();
        foreach (var pedido in AgendaToolComun.Lista(a, campo))
        {
            var coincide = int.TryParse(pedido, out var numero)
                ? aud.Candidatos.Where(d => d.Codigo == numero).ToList()
                : aud.Candidatos.Where(d => (AgendaToolComun.Normal(d.Nombre) ?? string.Empty).Contains(AgendaToolComun.Normal(pedido) ?? "~", StringComparison.Ordinal)).ToList();
            if (coincide.Count != 1)
                return coincide.Count == 0
                    ? $"«{pedido}» no está entre los que reciben (no cumple los filtros o no tiene un mail válido)."
                    : $"«{pedido}» coincide con varios: {string.Join(", ", coincide.Take(8).Select(d => $"{d.Nombre} ({d.Codigo})"))}. Usá el código.";
            ids.Add(coincide[0].Id);
        }
        // Duplicates are removed, so naming the same account by code and by name stores it once.
        // The list replaces the previous one instead of adding to it.
        poner(ids.Distinct().ToList());
        return null;
    }

    /// <summary>Los pedidos de usuario a números, o la pista de cuál no se conoce.</summary>
    private async Task<(List<int> Ids, string? Falta)> UsuariosAsync(List<string> pedidos, string campo)
    {
        // Each request is resolved in tiers. A number counts only if that user exists. Next comes
        // an exact normalized name or login, and last a substring of "name login". Each request
        // needs exactly one match, and the first that fails returns an empty list with its hint.
        if (pedidos.Count == 0) return ([], null);
        var todos = await autos.UsuariosAsync();
        var ids = new List<int>();
        foreach (var pedido in pedidos)
        {
            var pedidoTrim = pedido.Trim();
            if (int.TryParse(pedidoTrim, out var numero) && todos.Any(u => u.NUMERO == numero)) { ids.Add(numero); continue; }
            var buscada = AgendaToolComun.Normal(pedidoTrim) ?? string.Empty;
            // Exact matches on name or login take priority, so a short login that is also a
            // substring of other users' names still resolves to one user.
            var exactos = todos.Where(u => AgendaToolComun.Normal(u.NOMBRE) == buscada || AgendaToolComun.Normal(u.LOGIN) == buscada).ToList();
            var elegidos = exactos.Count > 0 ? exactos : todos.Where(u => (AgendaToolComun.Normal(u.NOMBRE + " " + u.LOGIN) ?? string.Empty).Contains(buscada, StringComparison.Ordinal)).ToList();
            if (elegidos.Count == 1) { ids.Add(elegidos[0].NUMERO); continue; }
            return (new List<int>(), elegidos.Count == 0
                ? $"`evento.{campo}`: no hay un usuario habilitado «{pedidoTrim}». Buscalo con SQL en USUARIOS (NUMERO, NOMBRE, LOGIN) y pasá el número."
                : $"`evento.{campo}`: «{pedidoTrim}» coincide con varios: {string.Join(", ", elegidos.Take(8).Select(u => $"{u.NOMBRE} ({u.NUMERO})"))}. Pasá el número.");
        }
        // Duplicate ids collapse, so listing one user twice by name and number keeps one entry.
        return (ids.Distinct().ToList(), null);
    }

    /// <summary>El horario: la frecuencia y el día, la fecha o los días que van con ella.</summary>
    private static void Horario(JsonElement a, AutomatizacionConfigDTO c, bool nueva)
    {
        // Sets the frequency and the field that goes with it. Values are filled from the
        // arguments, then from the previous config, then from a default.
        var ahora = AgendaToolComun.Ahora();
        var previa = c.Frecuencia;
        // An explicit frequency wins. Without one it is inferred from which field was sent: `dias`
        // means weekly, `dia_del_mes` monthly and `fecha` once. If none was sent, the current
        // frequency is kept.
        var freq = (AgendaToolComun.Normal(ToolArguments.GetString(a, "frecuencia"))?.Replace('_', ' ')) switch
        {
            "semanal" => CuboEnvioFrecuencia.Semanal,
            "mensual" => CuboEnvioFrecuencia.Mensual,
            "una vez" or "unavez" => CuboEnvioFrecuencia.UnaVez,
            "diaria" => CuboEnvioFrecuencia.Diaria,
            _ => AgendaToolComun.Tiene(a, "dias") ? CuboEnvioFrecuencia.Semanal
                : AgendaToolComun.Tiene(a, "dia_del_mes") ? CuboEnvioFrecuencia.Mensual
                : AgendaToolComun.Tiene(a, "fecha") ? CuboEnvioFrecuencia.UnaVez
                : c.Frecuencia
        };
        c.Frecuencia = freq;
        switch (freq)
        {
            case CuboEnvioFrecuencia.Semanal:
                // Weekly days come from the parsed `dias`. If that yields none, the previous days
                // are kept, and if there were none either it falls back to a list with day 1.
                c.Dias = AgendaToolComun.Dias(AgendaToolComun.Lista(a, "dias")) is { Count: > 0 } dias ? dias
                    : c.Dias is { Count: > 0 } ? c.Dias : new List<int> { 1 };
                break;
            case CuboEnvioFrecuencia.Mensual:
                // The day of the month is clamped to 1–31. Without one it keeps the previous day
                // if positive, otherwise 1, so 0 or 45 become 1 or 31.
                c.DiaDelMes = Math.Clamp(ToolArguments.GetInt(a, "dia_del_mes") ?? (c.DiaDelMes > 0 ? c.DiaDelMes : 1), 1, 31);
                break;
            case CuboEnvioFrecuencia.UnaVez:
                // The date is read relative to now, so spoken forms can be resolved. If it cannot
                // be read, the previous date is kept, and otherwise it defaults to tomorrow at
                // midnight.
                c.Fecha = AgendaToolComun.FechaDicha(ToolArguments.GetString(a, "fecha"), ahora) ?? c.Fecha ?? ahora.Date.AddDays(1);
                break;
            default:
                // diaria: de lunes a viernes salvo todos_los_dias; se toca si es nueva, si antes no era diaria o si lo pidió
                if (nueva || previa != CuboEnvioFrecuencia.Diaria || AgendaToolComun.Tiene(a, "todos_los_dias"))
                    c.SoloDiasHabiles = !ToolArguments.GetBool(a, "todos_los_dias") ?? true;
                break;
        }
    }

    /// <summary>Cubos e informes de la receta (con el formato y los datos que pide cada informe).</summary>
    private async Task<string?> DeLaRecetaAsync(JsonElement a, AutomatizacionesDTO cat, AutomatizacionConfigDTO c, bool nueva)
    {
        // Each recipe has its own requirement. Cube recipes need a design, reports need a report
        // and optional format and inputs, free mail needs a subject, account statements need
        // per-account sending, watchers need a query or event plus a name, and tasks need their
        // text. Edits without the key keep what they had.
        switch (c.Plantilla)
        {
            case "CUBO" or "ALERTACUBO":
                if (AgendaToolComun.Tiene(a, "diseno"))
                {
                    var (d, falta) = Elegir(Opciones(cat, "CUBO"), ToolArguments.GetString(a, "diseno"), "diseño");
                    if (d is null) return falta;
                    c.Diseno = d.Numero;
                }
                else if (nueva) return "Falta `diseno`. Los que abre: " + Algunas(Opciones(cat, "CUBO")) + ".";
                break;
            case "INFORME":
                if (AgendaToolComun.Tiene(a, "informe"))
                {
                    var (i, falta) = Elegir(Opciones(cat, "INFORME"), ToolArguments.GetString(a, "informe"), "informe");
                    if (i is null) return falta;
                    c.Informe = i.Numero;
                    // Choosing a report clears the previous inputs, since their keys belong to the
                    // old report. Any `entradas` in the same call are then merged onto the empty
                    // list.
                    c.Entradas = [];
                }
                else if (nueva) return "Falta `informe`. Los que abre: " + Algunas(Opciones(cat, "INFORME")) + ".";
                // Only "excel" or "xlsx" give Excel; any other value sent sets PDF.
                if (AgendaToolComun.Tiene(a, "formato"))
                    c.Formato = AgendaToolComun.Normal(ToolArguments.GetString(a, "formato")) is "excel" or "xlsx"
                        ? AutomatizacionFormato.Excel : AutomatizacionFormato.Pdf;
                if (AgendaToolComun.Tiene(a, "entradas") && await EntradasAsync(a, c) is { } malEntrada)
                    return malEntrada;
                break;
            // `adjuntar` replaces the whole list of attachments. The subject check runs after it
            // on every save of a LIBRE, so an edit that clears the subject is also refused.
            case "LIBRE" or "COMBINADO":
                if (AgendaToolComun.Tiene(a, "adjuntar"))
                {
                    var (items, falta) = Items(AgendaToolComun.Lista(a, "adjuntar"), cat);
                    if (items is null) return falta;
                    c.Items = items;
                }
                if (c.Plantilla == "LIBRE" && string.IsNullOrWhiteSpace(c.Asunto))
                    return "Un mail libre necesita `asunto` (y `mensaje`): redactalos vos con lo que pidió.";
                break;
            case "ESTADOCTA":
                // The account statement goes to each customer or supplier's own account, so it
                // requires that kind of audience (EsACuentas).
                if (!AutomatizacionReglas.EsACuentas(c)) return "El resumen de cuenta sale a cada cliente o proveedor: `a_cada` clientes o proveedores.";
                break;
            case "VIGIA":
                // A watcher may have no query only when it is event-driven. A scheduled watcher
                // needs the SELECT that finds what to report.
                if (string.IsNullOrWhiteSpace(c.Consulta) && c.Evento is null)
                    return "Un vigía necesita `consulta`: el SELECT que trae lo que hay que avisar (probalo antes con la tool de SQL).";
                if (string.IsNullOrWhiteSpace(c.Nombre))
                    return "Ponele `nombre` al vigía: qué vigila, corto (va en el asunto del aviso).";
                break;
            case "SELROVIK":
                if (string.IsNullOrWhiteSpace(c.Encargo))
                    return "Un encargo necesita `encargo`: el pedido completo, para alguien que no estuvo en la charla (qué hacer, con qué datos y cómo se ve terminado).";
                break;
        }
        // A period is set when sent, or for a new automation whose recipe uses one. The suggestion
        // follows the schedule: a daily send defaults to "ayer", a weekly one to
        // "semana_anterior", anything else to "mes_anterior". ALERTACUBO always defaults to
        // "mes_anterior".
        if (AgendaToolComun.Tiene(a, "periodo") || (nueva && AutomatizacionReglas.UsaPeriodo(c)))
        {
            var sugerido = c.Plantilla == "ALERTACUBO" ? "mes_anterior"
                : c.Frecuencia switch { CuboEnvioFrecuencia.Diaria => "ayer", CuboEnvioFrecuencia.Semanal => "semana_anterior", _ => "mes_anterior" };
            // Underscores and spaces are removed before the case-insensitive parse.
            // "semana_anterior" and "semana anterior" both become "semanaanterior" and are matched
            // against the CuboEnvioPeriodo names.
            var pedido = (ToolArguments.GetString(a, "periodo") ?? sugerido).Replace("_", string.Empty).Replace(" ", string.Empty);
            if (!Enum.TryParse<CuboEnvioPeriodo>(AgendaToolComun.Normal(pedido), true, out var periodo))
                return "`periodo`: ayer | semana_anterior | mes_en_curso | mes_anterior | anio_en_curso | ultimos_7_dias | ultimos_30_dias | ultimos_12_meses | anio_anterior | trimestre_anterior.";
            c.Periodo = periodo;
        }
        return null;
    }

    /// <summary>Los datos que pide un informe: de dónde sale cada uno.</summary>
    private async Task<string?> EntradasAsync(JsonElement a, AutomatizacionConfigDTO c)
    {
        // Maps each requested report input to where its value comes from. The report's declared
        // inputs are fetched first, so unknown names are rejected with the list of valid ones.
        if (!a.TryGetProperty("entradas", out var pedido) || pedido.ValueKind != JsonValueKind.Object)
            return "`entradas` es un objeto: { \"Fecha desde\": \"desde\" }.";
        var pide = await autos.EntradasInformeAsync(c.Informe);
        if (!pide.Success)
            return pide.Error?.Detail ?? "No se pudieron leer los datos que pide el informe.";
        // Starts from the inputs already stored, so one call can change a single input and keep
        // the rest.
        var entradas = c.Entradas.ToList();
        foreach (var p in pedido.EnumerateObject())
        {
            // The input is matched by its key first, ignoring case, and then by its normalized
            // display name.
            var entrada = pide.Entradas.FirstOrDefault(e => string.Equals(e.Key, p.Name, StringComparison.OrdinalIgnoreCase))
                ?? pide.Entradas.FirstOrDefault(e => AgendaToolComun.Normal(e.Nombre) == (AgendaToolComun.Normal(p.Name) ?? string.Empty));
            if (entrada is null)
                return $"El informe no pide «{p.Name}». Pide: {string.Join(", ", pide.Entradas.Select(e => $"{e.Nombre} ({e.Key})"))}.";
            // Non-string JSON values such as numbers or booleans are taken as their raw JSON text.
            var valor = (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()?.Trim() ?? string.Empty : p.Value.ToString());
            var dicho = new AutomatizacionEntradaDTO { Key = entrada.Key };
            // Braces are trimmed and spaces become underscores, so "{desde}" and "por defecto" are
            // recognized like "desde" and "por_defecto". Anything not recognized becomes a fixed
            // value.
            switch (AgendaToolComun.Normal(valor)?.Trim('{', '}').Replace(' ', '_'))
            {
                case "desde" or "desde_periodo": dicho.Valor = AutomatizacionValorEntrada.DesdePeriodo; break;
                case "hasta" or "hasta_periodo": dicho.Valor = AutomatizacionValorEntrada.HastaPeriodo; break;
                case "destinatario" or "numint": dicho.Valor = AutomatizacionValorEntrada.Destinatario; break;
                case "codigo" or "codigo_destinatario": dicho.Valor = AutomatizacionValorEntrada.DestinatarioCodigo; break;
                case "defecto" or "por_defecto": dicho.Valor = AutomatizacionValorEntrada.PorDefecto; break;
                default:
                    dicho.Valor = AutomatizacionValorEntrada.Fijo;
                    // A fixed value for a date input is resolved like `fecha` and stored as
                    // dd/MM/yyyy, so a date sent as 2025-03-01 is stored as 01/03/2025. Non-date
                    // inputs, or dates that cannot be read, are stored as sent.
                    dicho.Fijo = (entrada.EsFecha && AgendaToolComun.FechaDicha(valor, AgendaToolComun.Ahora()) is { } dia
                        ? dia.ToString("dd/MM/yyyy", global::System.Globalization.CultureInfo.InvariantCulture)
                        : valor) ?? string.Empty;
                    break;
            }
            // Replaces any earlier value for the same key, so an input never appears twice.
            entradas.RemoveAll(e => e.Key == entrada.Key);
            entradas.Add(dicho);
        }
        c.Entradas = entradas;
        return null;
    }

    /// <summary>
    /// Parses attachments written as "kind: name". Only the first colon splits, so a name that
    /// contains colons stays whole. An invalid or unresolved entry stops the whole list, and more
    /// than five attachments are rejected after parsing.
    /// </summary>
    private static (List<AutomatizacionItemDTO>? Items, string Falta) Items(List<string> pedidos, AutomatizacionesDTO cat)
    {
        var items = new List<AutomatizacionItemDTO>();
        foreach (var pedido in pedidos)
        {
            var partes = pedido.Split(':', 2, StringSplitOptions.TrimEntries);
            if (partes.Length != 2) return (null, "«" + pedido + "»: escribilo \"cubo: <diseño>\" o \"informe: <informe>\".");
            var valor = partes[1];
            var enExcel = false;
            // An Excel suffix on the name is stripped and recorded. "informe: Saldos (excel)"
            // looks up "Saldos" with Excel format, while cubes ignore the flag.
            foreach (var sufijo in new[] { "(excel)", " en excel" })
                if (valor.EndsWith(sufijo, StringComparison.OrdinalIgnoreCase)) { valor = valor[..^sufijo.Length].Trim(); enExcel = true; }
            switch (AgendaToolComun.Normal(partes[0]))
            {
                case "cubo" or "diseno":
                {
                    var (d, falta) = Elegir(Opciones(cat, "CUBO"), valor, "diseño");
                    if (d is null) return (null, falta);
                    items.Add(new AutomatizacionItemDTO { Tipo = "CUBO", Diseno = d.Numero });
                    break;
                }
                case "informe":
                {
                    var (i, falta) = Elegir(Opciones(cat, "INFORME"), valor, "informe");
                    if (i is null) return (null, falta);
                    items.Add(new AutomatizacionItemDTO { Tipo = "INFORME", Informe = i.Numero, Formato = enExcel ? AutomatizacionFormato.Excel : AutomatizacionFormato.Pdf });
                    break;
                }
                default:
                    return (null, "«" + pedido + "»: escribilo \"cubo: <diseño>\" o \"informe: <informe>\".");
            }
        }
        return items.Count > 5 ? (null, $"Hasta {5} cubos o informes por envío.") : (items, null);
    }

    /// <summary>
    /// The options for a recipe come from the catalog. An unknown recipe yields an empty list, so
    /// lookups then find nothing.
    /// </summary>
    private static List<AutomatizacionOpcionDTO> Opciones(AutomatizacionesDTO cat, string plantilla)
        => cat.Plantillas.FirstOrDefault(p => p.Codigo == plantilla)?.Opciones ?? new List<AutomatizacionOpcionDTO>();
    /// <summary>
    /// Shows at most 20 options with their numbers, as a hint when a design or report is missing or
    /// not found.
    /// </summary>
    private static string Algunas(List<AutomatizacionOpcionDTO> opciones)
        => opciones.Count == 0 ? "ninguno" : string.Join(", ", opciones.Take(20).Select(o => $"{o.Nombre} (#{o.Numero})"));

    /// <summary>Diseño o informe: el número, el nombre exacto o uno solo que lo contenga (todas las palabras del pedido).</summary>
    private static (AutomatizacionOpcionDTO? Opcion, string Falta) Elegir(List<AutomatizacionOpcionDTO> opciones, string buscado, string que)
    {
        // A leading '#' is dropped, so "#12" and "12" both try the number first. A number with no
        // matching option goes on to the text search.
        buscado = buscado.Trim().TrimStart('#');
        if (int.TryParse(buscado, out var numero))
            if (opciones.FirstOrDefault(o => o.Numero == numero) is { } directa)
                return (directa, null);
        var normal = AgendaToolComun.Normal(buscado) ?? string.Empty;
        // Every word of the request must appear in the option's normalized "Nombre Grupo Cubo"
        // text, in any order. "ventas zona" matches "Ventas por zona" but not "Ventas".
        var palabras = normal.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var coinciden = opciones
            .Where(o => palabras.All(w => (AgendaToolComun.Normal($"{o.Nombre} {o.Grupo} {o.Cubo}") ?? string.Empty).Contains(w, StringComparison.Ordinal)))
            .ToList();
        // If several options match and exactly one has that exact normalized name, it wins.
        // "Ventas" then picks "Ventas" over "Ventas por zona".
        if (coinciden.Count > 1 && coinciden.Where(o => AgendaToolComun.Normal(o.Nombre) == normal).ToList() is { Count: 1 } exacta)
            coinciden = exacta;
        return coinciden.Count switch
        {
            1 => (coinciden[0], null),
            0 => (null, $"No hay un {que} «{buscado}» entre los que abre. Algunos: {Algunas(opciones)}."),
            _ => (null, $"«{buscado}» coincide con varios: {string.Join(", ", coinciden.Take(8).Select(o => $"{o.Nombre} (#{o.Numero})"))}. Usá `elegir` y volvé con el número.")
        };
    }

    /// <summary>Confirmación del usuario con un clic: si la automatización le manda mails a otras personas.</summary>
    private async Task<ToolResult?> ConfirmarAsync(AutomatizacionConfigDTO c, AutomatizacionesDTO cat, ToolExecutionContext context, string? codigo)
    {
        // Decides whether saving needs the person's click and what it will say. Per-recipient
        // sends always need it, with today's count of recipients. A plain `para` needs it only if
        // some valid address is not the user's own. When the only address is the user's own, the
        // result is null and saving goes on directly.
        string descripcion;
        // The audience is computed with the final config, so the confirmation quotes today's
        // number of recipients and how many are left out for lacking a valid mail.
        if (AutomatizacionReglas.EsMasiva(c))
        {
            var aud = await autos.AudienciaAsync(new AutomatizacionGuardarRequestDTO { Config = c });
            if (!aud.Success)
                return ToolResult.Error(aud.Error?.Detail ?? "No se pudo leer a quiénes les llega.");
            var quien = AutomatizacionReglas.NombreAudiencia(c.Audiencia, plural: false);
            var afuera = aud.Afuera.Count > 0 ? $" ({aud.Afuera.Count:N0} quedan afuera por no tener un mail válido)" : string.Empty;
            // sin un mail válido hoy pero con su consulta, se arma y se revisa en cada envío (un cliente nuevo del comercial, o uno que antes no tenía mail)
            if (aud.Reciben == 0 && string.IsNullOrWhiteSpace(c.Consulta))
                return ToolResult.Error("Con esos filtros no le llega a ningún " + quien + afuera + ": revisá los filtros.");
            // Zero recipients is allowed only when a query chooses them, since the query is run
            // again on each send. The schedule description is appended in lower case, without its
            // final period.
            descripcion = (aud.Reciben == 0
                ? $"programar un envío a cada {quien} que traiga la consulta: hoy no le llegaría a nadie{afuera}; se vuelve a calcular en cada envío"
                : $"programar un envío a cada {quien}: hoy le llegaría a {aud.Reciben:N0} {AutomatizacionReglas.NombreAudiencia(c.Audiencia, plural: true)}{afuera}") + ", " + AutomatizacionReglas.Descripcion(c).TrimEnd('.').ToLowerInvariant();
        }
        else
        {
            var propio = cat.MiMail?.Trim();
            // Only valid addresses count. The user's own mail is removed ignoring case, and if the
            // user has no mail, every valid address counts as "others".
            var otros = CuboEnvioAgenda.Destinatarios(c.Para).Validos
                .Where(d => string.IsNullOrEmpty(propio) || !string.Equals(d, propio, StringComparison.OrdinalIgnoreCase)).ToList();
            if (otros.Count == 0) return null;
            descripcion = "programar un envío automático a " + string.Join(", ", otros) + " (otras personas, no el propio usuario), " + AutomatizacionReglas.Descripcion(c).TrimEnd('.').ToLowerInvariant();
        }
        // The confirmation key is the first 10 hex characters of the SHA-256 of the code plus the
        // serialized config. Any change to the request, or the same config for another automation,
        // gives a new key and asks again.
        var huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((codigo ?? string.Empty) + AutomatizacionJson.Escribir(c)))).Substring(0, 10);
        return ConfirmacionHumana.Exigir(elecciones, context, "agenda_automatizar:guardar:" + huella, descripcion);
    }

    /// <summary>
    /// Tests a stored automation (working on a copy) or one built from the arguments without saving
    /// it. Event-driven ones are replayed against the past; the rest are sent for real, but only to
    /// the user.
    /// </summary>
    private async Task<ToolResult> ProbarAsync(JsonElement a, AutomatizacionesDTO cat, AutomatizacionDTO? existente, ToolExecutionContext context, CancellationToken ct)
    {
        AutomatizacionConfigDTO c;
        if (existente is not null)
            c = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(AutomatizacionJson.Escribir(existente.Config))!;
        else
        {
            // An unsaved test goes through the same ArmarAsync path as create. That includes its
            // confirmation-free checks, but not ConfirmarAsync, since the test does not reach
            // other people.
            var (armada, falta) = await ArmarAsync(a, cat, null, context);
            if (armada is null)
                return ToolResult.Error(falta);
            c = armada;
        }
        // un evento no manda: mira los últimos 30 días y dice en cuántos casos salta
        if (c.Evento is not null)
        {
            // The test uses the caller's cancellation token, unlike the back-test after saving.
            var por = await autos.ProbarAsync(new AutomatizacionGuardarRequestDTO { Codigo = existente?.Codigo, Config = c }, ct);
            return por.Success
                ? ToolResult.Ok(por.Mensaje + "\nEs una prueba contra el pasado: no avisó a nadie ni corrió nada." +
                    (existente is null ? " Todavía no está creada: si le sirve, creala con los mismos datos." : string.Empty))
                : ToolResult.Error(por.Error?.Detail ?? "No salió la prueba.");
        }
        var encargo = c.Plantilla == "SELROVIK";
        // For a plain send the recipients are swapped for the user's own mail, so a test never
        // goes to the configured list. Per-recipient sends and tasks keep their config and are
        // handled by the service's test.
        if (!AutomatizacionReglas.EsMasiva(c) && !encargo)
        {
            if (string.IsNullOrWhiteSpace(cat.MiMail))
                return ToolResult.Error("La prueba le llega a su mail, y no tiene uno cargado en su usuario.");
            c.Para = cat.MiMail; // la prueba le llega a usted, no a los clientes
        }
        var resp = await autos.ProbarAsync(new AutomatizacionGuardarRequestDTO { Codigo = existente?.Codigo, Config = c }, ct);
        if (!resp.Success)
            return ToolResult.Error(resp.Error?.Detail ?? "No salió la prueba.");
        // un encargo trabaja en una charla: la prueba corre ahí ya (nadie recibe nada: las grabaciones quedan armadas), y el link muestra la charla
        if (encargo)
            return ToolResult.Ok(resp.Mensaje + " Link a la corrida: " + LinkCorrida(resp.ChatId) + " (ponelo como link markdown): ahí trabaja, no la esperes." +
                (existente is null ? " Todavía no está creada: si le sirve, creala con los mismos datos." : string.Empty));
        // The same message is used for a per-recipient test, which also states that nobody else
        // received it.
        return ToolResult.Ok(resp.Mensaje + " La prueba le llegó sólo a su mail; nadie más la recibió." +
            (existente is null ? " Todavía no está creada: si le gusta, creala con los mismos datos." : string.Empty));
    }

    /// <summary>El "evento" de vigía u selrovik (oído, casos o tabla; filtros). Vacío o nulo saca el evento (vuelve al horario).</summary>
    private async Task<(AutomatizacionEventoDTO? Evento, string? Falta)> EventoAsync(JsonElement e, AutomatizacionEventoDTO? anterior)
    {
        // Null, a missing value or an empty object return no event and no error, which clears the
        // event and puts the automation back on its schedule.
        if (e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            || (e.ValueKind == JsonValueKind.Object && !e.EnumerateObject().Any()))
            return (null, null);
        if (e.ValueKind != JsonValueKind.Object)
            return (null, "`evento` va como objeto: { \"oido\": \"falla\", \"usuarios\": [\"Marta\"] }.");
        // Like the config, a previous event is copied through JSON and updated field by field, so
        // an edit can change one filter and keep the rest.
        var ev = anterior is null ? new AutomatizacionEventoDTO() : AutomatizacionJson.Leer<AutomatizacionEventoDTO>(AutomatizacionJson.Escribir(anterior)) ?? new AutomatizacionEventoDTO();
        // Several spoken forms map to the three listeners. "logs" or "se graba" become grabacion,
        // and "error" becomes falla. An unknown value becomes empty and is rejected.
        if (AgendaToolComun.Tiene(e, "oido"))
        {
            ev.Oido = AgendaToolComun.Normal(ToolArguments.GetString(e, "oido")) switch
            {
                "grabacion" or "graba" or "se graba" or "logs" or "log" => "grabacion",
                "falla" or "fallo" or "error" or "falla al grabar" => "falla",
                "tabla" => "tabla",
                _ => string.Empty
            };
            if (ev.Oido.Length == 0) return (null, "`evento.oido`: grabacion | falla | tabla.");
        }
        if (AgendaToolComun.Tiene(e, "casos")) ev.Casos = AgendaToolComun.Lista(e, "casos");
        if (AgendaToolComun.Tiene(e, "tabla")) ev.Tabla = ToolArguments.GetString(e, "tabla")?.Trim();
        if (AgendaToolComun.Tiene(e, "operaciones"))
            ev.Operaciones = AgendaToolComun.Lista(e, "operaciones").Select(o => AgendaToolComun.Normal(o) ?? o).ToList();
        if (AgendaToolComun.Tiene(e, "campos")) ev.Campos = AgendaToolComun.Lista(e, "campos");
        if (AgendaToolComun.Tiene(e, "contiene")) ev.Contiene = ToolArguments.GetString(e, "contiene")?.Trim();
        // The repeat window is clamped to 0–43,200 minutes (30 days). A value that cannot be read
        // becomes 0, meaning every time.
        if (AgendaToolComun.Tiene(e, "no_repetir_minutos"))
            ev.NoRepetirMinutos = Math.Clamp(ToolArguments.GetInt(e, "no_repetir_minutos") ?? 0, 0, 43200);
        if (AgendaToolComun.Tiene(e, "no_repetir_por")) ev.NoRepetirPor = ToolArguments.GetString(e, "no_repetir_por")?.Trim();
        // The user filter and the notify list are resolved the same way by UsuariosAsync. The
        // first unknown or ambiguous name stops the whole event update.
        foreach (var (campo, poner) in new (string, Action<List<int>>)[] { ("usuarios", l => ev.Usuarios = l), ("avisar", l => ev.Avisar = l) })
            if (AgendaToolComun.Tiene(e, campo))
            {
                var (ids, falta) = await UsuariosAsync(AgendaToolComun.Lista(e, campo), campo);
                if (falta is not null) return (null, falta);
                poner(ids);
            }
        // Returns the merged event. Which fields suit which listener is checked later by
        // AutomatizacionReglas.Validar.
        return (ev, null);
    }

    /// <summary>Link a la corrida de un encargo.</summary>
    private static string LinkCorrida(string chatId)
        => "/sabio-ia?chat=" + Uri.EscapeDataString(chatId);

    /// <summary>
    /// SELROVIK tasks open in the Sabio IA automations section; every other recipe opens in the
    /// agenda.
    /// </summary>
    private static string Link(AutomatizacionDTO a)
        => a.Config.Plantilla == "SELROVIK" ? "/sabio-ia?seccion=automatizaciones&automatizacion=" + Uri.EscapeDataString(a.Codigo) : "/agenda?automatizacion=" + Uri.EscapeDataString(a.Codigo);

    /// <summary>
    /// Describes where results go, in the wording used by listing, viewing and save replies.
    /// </summary>
    private static string Destino(AutomatizacionConfigDTO c)
    {
        // For Selrovik tasks an empty `para` means results stay inside Selrovik. A task is described by
        // where its results land, not by a recipient list.
        if (c.Plantilla == "SELROVIK")
            return (string.IsNullOrWhiteSpace(c.Para) ? "queda en Selrovik cuando trae algo: la charla sin leer y el número en el ícono de Selrovik hasta que la mire; sin nada para avisar, queda callada en sus corridas"
                : "queda en Selrovik y el resultado va a " + c.Para) + (c.PorWhatsApp ? ", también por WhatsApp" : string.Empty);
        // A non-per-recipient automation is described only by its mail list.
        if (!AutomatizacionReglas.EsMasiva(c)) return "a " + c.Para;
        // A per-recipient automation is described by its audience followed by each active filter.
        // With seller 7, only-with-balance and 3 chosen, it reads "a cada cliente del vendedor 7
        // con saldo (sólo 3 elegidos)".
        var sb = new System.Text.StringBuilder("a cada " + AutomatizacionReglas.NombreAudiencia(c.Audiencia, plural: false));
        if (c.Vendedor > 0) sb.Append($" del vendedor {c.Vendedor}");
        if (c.SoloConSaldo) sb.Append(" con saldo");
        if (!string.IsNullOrWhiteSpace(c.Consulta)) sb.Append(" que trae la consulta");
        if (c.Elegidos.Count > 0) sb.Append($" (sólo {c.Elegidos.Count} elegidos)");
        if (c.Excluidos.Count > 0) sb.Append($" (menos {c.Excluidos.Count})");
        return sb.ToString();
    }

    /// <summary>Sin la Agenda (o sin su permiso) sólo se arman encargos a Selrovik: el aviso, o null si puede.</summary>
    private static string? SinAgenda(string plantilla, ToolExecutionContext context)
        => plantilla != "SELROVIK" && !context.GrantedCapabilities.Contains("agent.agenda") ? "Sin la Agenda (o sin el permiso «IA: manejar la agenda») acá sólo se arman encargos a Selrovik: plantilla selrovik." : null;
}
