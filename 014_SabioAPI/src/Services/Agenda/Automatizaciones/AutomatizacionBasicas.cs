using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Descripción de una automatización para mostrar al usuario.
/// </summary>
/// <param name="Titulo">El encabezado de la tarjeta.</param>
/// <param name="Detalle">La descripción en prosa.</param>
/// <param name="Cubo">El cubo que la evalúa, si aplica.</param>
/// <param name="NoAplica">Con qué <em>no</em> tiene nada que ver.</param>
public sealed record AutomatizacionDescripcion(string Titulo, string Detalle, string Cubo = null, string NoAplica = null);

/// <summary>
/// Lo que se entrega al armar un envío: asunto, HTML terminado y adjuntos, o el motivo por el que
/// no se pudo armar.
/// </summary>
public sealed record AutomatizacionArmado
{
    /// <summary>El asunto del mail, ya resuelto.</summary>
    public string? Asunto { get; init; }

    /// <summary>El cuerpo del mail.</summary>
    public string? Html { get; init; }

    /// <summary>Los adjuntos a enviar, en orden.</summary>
    public IReadOnlyList<AgendaAdjunto> Adjuntos { get; init; } = Array.Empty<AgendaAdjunto>();

    /// <summary>Si no se pudo armar el envío, el motivo <em>en prosa</em>.</summary>
    public string? Motivo { get; init; }

    /// <summary>Si la automatización debe apagarse y no volver a correr.</summary>
    public bool Apagar { get; init; }

    /// <summary>Si ningún destinatario tenía nada que presentar.</summary>
    public bool SinNovedades { get; init; }

    /// <summary>El progreso del cubo en proceso (<see cref="EnProceso"/>): todavía no hay HTML
    /// ni destinatarios.</summary>
    public CuboProgresoDTO? Progreso { get; init; }

    /// <summary>La huella que identifica con qué se armó este envío; <see langword="null"/> en
    /// cubos en proceso y en fallas.</summary>
    public string? Huella { get; init; }

    /// <summary>
    /// Lo que se le pasa a Selrovik para que lo trabaje; una falla marcada para él lleva su motivo.
    /// </summary>
    public string? ParaSelrovik { get; init; }

    /// <summary>Un envío que no se pudo armar.</summary>
    public static AutomatizacionArmado Falla(string motivo, bool apagar = false, bool paraSelrovik = false)
        => new() { Motivo = motivo, Apagar = apagar, ParaSelrovik = paraSelrovik ? motivo : null };

    /// <summary>Un cubo en proceso: sólo el progreso.</summary>
    public static AutomatizacionArmado EnProceso(CuboProgresoDTO progreso)
        => new() { Progreso = progreso };
}

/// <summary>
/// Usuario del back office, en la forma que entiende la automatización: con sus permisos
/// comparables contra el código de cada caso.
/// </summary>
public sealed class AutomatizacionUsuario
{
    /// <summary>
    /// This is a short number, so the user numbers it holds are limited to the range of a short.
    /// </summary>
    public short Numero { get; init; }
    public string Nombre { get; init; } = string.Empty;
    public string? Email { get; init; }
    public bool EsRoot { get; init; }
    /// <summary>
    /// An empty set means the user passes only if root. Matching is case-sensitive unless the set
    /// passed in was built with another comparer.
    /// </summary>
    public IReadOnlySet<string> Permisos { get; init; } = new HashSet<string>();
    public bool Habilitado { get; init; }
    /// <summary>Si administra la Seguridad (reparte permisos); un root también.</summary>
    public bool Administrador => Puede("ABMSEGURI");
    /// <summary>Un usuario firmante: sin administrar la Seguridad no abre las hojas de otros.</summary>
    public bool Firmante { get; init; }

    /// <summary>
    /// Only the requested code is trimmed, not the stored permissions, so a permission saved with
    /// spaces around it never matches. Root passes without looking at the set.
    /// </summary>
    public bool Puede(string codigo)
        => EsRoot || Permisos.Contains(codigo.Trim());
}

/// <summary>
/// Reglas puras de permisos y fijados de la grilla de automatizaciones
/// (<see cref="AutomatizacionUsuario.Puede"/>): la clave ausente significa <em>todos</em>, y
/// <c>root</c> ve todo siempre.
/// </summary>
public static class AutomatizacionPermisos
{
    /// <summary>Si el usuario puede abrir el tipo <paramref name="numero"/>: entre sus permisos
    /// hay uno que cubre la clave como <em>todos</em> o a ese tipo.</summary>
    public static bool PuedeAbrir(AutomatizacionUsuario usuario,
        IEnumerable<(string Codigo, string? Parametros)> casos, string clave, int numero)
        => usuario.EsRoot || casos.Any(c =>
            usuario.Puede(c.Codigo) && (LeerNumero(c.Parametros, clave) is not { } n || n <= 0 || n == numero));

    /// <summary>Si el usuario abre <em>todos</em> los tipos de la clave: alguno de sus permisos
    /// no fija un número positivo.</summary>
    public static bool AbreTodos(AutomatizacionUsuario usuario,
        IEnumerable<(string Codigo, string? Parametros)> casos, string clave)
        => usuario.EsRoot || casos.Any(c =>
            usuario.Puede(c.Codigo) && LeerNumero(c.Parametros, clave) is not (> 0));

    /// <summary>Los números positivos que el usuario trae fijados en sus permisos. Con clave
    /// ausente en todos los permisos es vacío.</summary>
    public static HashSet<int> Fijados(AutomatizacionUsuario usuario,
        IEnumerable<(string Codigo, string? Parametros)> casos, string clave)
        => casos.Where(c => usuario.Puede(c.Codigo))
            .Select(c => LeerNumero(c.Parametros, clave))
            .Where(n => n is > 0).Select(n => n!.Value).ToHashSet();

    /// <summary>Número de la clave en «clave=n,otra=m»; <see langword="null"/> si no está o no es
    /// un número.</summary>
    public static int? LeerNumero(string? parame, string clave)
    {
        // Empty, null or blank parameters carry no key, so the caller treats the key as absent,
        // which in the permission rules means every type.
        if (string.IsNullOrWhiteSpace(parame)) return null;
        // Pairs may be separated by comma, semicolon or line breaks, and empty pieces are dropped,
        // so "tipo=3;;\nnivel=2" yields two pairs.
        foreach (var trozo in parame.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits, so in "clave=a=b" the value is "a=b"; a piece without '='
            // is skipped.
            var partes = trozo.Split('=', 2);
            // The key is matched ignoring case and surrounding spaces, and the first pair that
            // matches and parses wins. In "Tipo=x,tipo=4" the first value fails to parse, so 4 is
            // returned.
            if (partes.Length == 2
                && string.Equals(partes[0].Trim(), clave, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(partes[1].Trim(), out var n))
                return n;
        }
        // A key that is present but not numeric gives the same null as a missing key, so the grid
        // reads it as "all types".
        return null;
    }
}

/// <summary>
/// Un destinatario de la automatización: quién, con qué código, a qué mails se le envía y sus
/// datos para armar el cuerpo.
/// </summary>
/// <param name="Codigo">Número de cliente o de proveedor, según el tipo.</param>
/// <param name="Mails">Los mails a los que se manda; puede ser más de uno.</param>
/// <param name="Saldo"><c>null</c> cuando el tipo de audiencia no trae saldo.</param>
/// <param name="Datos">Campos arbitrarios del destinatario, por nombre.</param>
public sealed record AutomatizacionDestinatario(
    AutomatizacionAudiencia Tipo,
    int Id,
    int Codigo,
    string Nombre,
    IReadOnlyList<string> Mails,
    decimal? Saldo,
    IReadOnlyDictionary<string, string>? Datos = null);

/// <summary>
/// Lo que da la audiencia tras cruzar a los candidatos contra las suscripciones activas del caso.
/// </summary>
/// <param name="Candidatos">Todos los destinatarios que se pidieron, en orden.</param>
/// <param name="Reciben">Los que sí reciben.</param>
/// <param name="Afuera">Los que <b>no</b> reciben, con su motivo, para mostrarlos.</param>
public sealed record AutomatizacionAudienciaResuelta(
    IReadOnlyList<AutomatizacionDestinatario> Candidatos,
    IReadOnlyList<AutomatizacionDestinatario> Reciben,
    IReadOnlyList<AutomatizacionDestinatarioDTO> Afuera,
    string? Falla = null);
