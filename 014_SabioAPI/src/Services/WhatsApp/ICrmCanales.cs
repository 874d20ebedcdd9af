
namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Los canales CRM que hay en CRM_CANALES. Primero prueba el cache (CacheNames.CrmCanales) que
/// arma el refresco al arrancar y se renueva cada media hora, por si se cargó mientras vivía.
/// </summary>
public interface ICrmCanales
{
    /// <summary>
    /// El canal de un alias, con sus credenciales. Sin fila en la tabla sale igual, con lo del appsettings.
    /// </summary>
    CanalCrm Obtener(string alias);

    /// <summary>
    /// Para cargar o cambiar los datos. Como Obtener pero SIN el cache. El cache se arma al arrancar y
    /// cada media hora, así que después de guardar un canal nuevo no está: el alta devolvía ese cache sin
    /// el canal y no mostraba los botones para conectarlo.
    /// </summary>
    CanalCrm ObtenerParaConfigurar(string alias);

    /// <summary>
    /// Todos los canales cargados. Es la lista que usa Contexto.ObtenerCrmPorAlias cuando tiene que resolver
    /// un alias que no es el SabioConnectionString.Default.
    /// </summary>
    IReadOnlyList<CanalCrm> Todos();

    /// <summary>
    /// Si el alias tiene una fila en CRM_CANALES. Los botones de conectar solo se ofrecen para los que sí,
    /// los otros no tienen dónde guardar el canal que se crea.
    /// </summary>
    bool UsaCrm(string alias);

    /// <summary>
    /// Las empresas (alias) que tienen al menos un canal cargado en CRM_CANALES, las del cache. Es la lista
    /// que CrmController le da de comer a las vinculaciones cruzadas.
    /// </summary>
    IReadOnlyList<string> EmpresasConCrm();

    /// <summary>
    /// Lee los datos tal cual están guardados, con lo que queda sin leer (a.wa_* en la empresa, donde están
    /// los tokens que Facebook expira solos). Es lo que carga el panel cuando se abre "Configurar conexión",
    /// para arrancar de lo que ya había en vez de en blanco. Devuelve null si el alias no tiene canal.
    /// </summary>
    CanalCrmGuardado LeerGuardado(string alias);

    /// <summary>
    /// Guarda un canal en CRM_CANALES y en la tabla a. Es lo que usa el panel para conectar una cuenta sin
    /// tocar el web.config (que en un hosting no hay forma confiable de guardar). Un campo que viene null se
    /// deja como está, así se puede cargar de a pedacitos. Cambiar BaseUrl o TiendaId tira las comunicaciones
    /// ya resueltas, porque apuntaban a otra cuenta. Al final invalida el cache.
    /// </summary>
    Task GuardarAsync(string alias, CanalCrmGuardado canal, CancellationToken ct = default);

    /// <summary>
    /// Tira el cache y lo vuelve a armar, después de cargar un canal para que se vea sin esperar al refresco.
    /// </summary>
    void Invalidar(string alias);
}
