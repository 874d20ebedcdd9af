using SabioAPI.Services.Agenda;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// Canal hacia la agencia: un aviso en WhatsApp a un usuario de <c>VEN</c> ya
/// vinculado. El asistente de <b>WhatsApp IA</b> los atiende — no los responde:
/// su descripción le dice que son avisos internos, que nunca responde sobre el trabajo
/// de quien los recibe y que, si le piden algo, la respuesta la busca en el ABM.
///
/// El aviso viaja mientras la vinculación esté vigente. No reporta la pérdida de los
/// vencidos mientras duraron, pero tampoco quedan detrás cuando habla con el asistente.
///
/// La línea en la que se avisa la coincide la empresa en
/// <c>MODULOS.module_127_proveedorWhatsapp</c>; quien ya entra por la línea de la agencia
/// se descarta por eso mismo — la conversación y el aviso no pueden ser el mismo canal.
///
/// Los <c>VEN</c> sin vincular sólo cursan por mail.
/// </summary>
public interface ISelrovikWhatsAppAvisos
{
    /// <summary>Hay asistente de WhatsApp IA armado para esta empresa.</summary>
    bool Disponible(string alias);

    /// <summary>
    /// El usuario tiene su celular vinculado y aprobado en
    /// <c>WHATSVEN_CELULAR_APROBADO</c> — la vía que usan los avisos.
    /// No mira la bandera del ABM: vinculado sí, apto para IA no.
    /// </summary>
    bool Vinculado(string alias, int usuario);

    /// <summary>
    /// Manda <paramref name="texto"/> al celular aprobado del usuario. Devuelve el motivo
    /// por el que no se envió, o <c>null</c> si se hizo.
    /// <paramref name="evento"/> es el evento del que vienen los archivos — el camino por
    /// donde se copian a <c>DOCS_IMAGENES</c>.
    /// </summary>
    Task<string?> AvisarAsync(string alias, int usuario, string texto,
        IReadOnlyList<AgendaAdjunto>? archivos = null, int evento = 0, CancellationToken ct = default,
        string? titulo = null);

    /// <summary>
    /// Le dice a alguien que tiene un lío con su WhatsApp — que se escriba desde su propio
    /// celular y no hubo manera de contestarle. La cuenta y el parámetro no se prenden
    /// después, y sin este aviso lo único que se veía era el silencio.
    ///
    /// Para de avisar solo: la vinculación desaparece al vencer (el guard no la borra, la
    /// tapa) y la conversación no se cierra sola, así que escribe a lo sumo una vez.
    /// </summary>
    Task<string?> AvisarFallaAsync(string alias, int usuario, string nombre, string motivo,
        CancellationToken ct = default);

    /// <summary>
    /// Manda al celular aprobado de este usuario lo que se le guardó mientras no estaba
    /// vinculado — para que la información no quede donde no la lee nadie. De a uno, en el
    /// orden en que llegaron.
    ///
    /// Devuelve <c>true</c> si entregó todo (o no había nada), <c>false</c> si se atajó algo.
    /// Lo lanza <c>WhatsAppVinculacionService.AccionarAsync</c> después de <c>Activo = 'S'</c>.
    /// El envío va por debajo de <see cref="AvisarAsync"/>; si eso se atasca, no queda nada:
    /// después el mensaje se escribe y el aviso va a la conversación de siempre.
    /// </summary>
    Task<bool> EntregarPendientesAsync(string alias, short usuario, CancellationToken ct = default);
}
