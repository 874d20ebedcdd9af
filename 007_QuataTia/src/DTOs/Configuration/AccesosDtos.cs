using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Configuration;

/// <summary>Estado aparente de un nodo del árbol Accesos.</summary>
public enum AccesoEstado
{
    /// <summary>
    /// No numbers are given, so the order of these values sets their numeric value; do not reorder.
    /// </summary>
    Sin,
    PorGrupo,
    Directo,
    Negado,
    Supervisor,
    Bloqueado
}

/// <summary>Severidad canónica del catálogo de validaciones declarativas de Tipos.
/// Vive en Shared porque WA Configuracion decodifica Firebird Catalogo.TiposValidaciones.</summary>
public enum ComprobanteValidacionNivel
{
    /// <summary>Aviso no bloqueante.</summary>
    Info,

    /// <summary>Aviso con autorización supervisora.</summary>
    Advertencia,

    /// <summary>Impedimento que también se aplica sin tocar la pantalla.</summary>
    Error
}

/// <summary>Verbos del puente C#. Cliente y VFP conservan literales equivalentes
/// porque no comparten referencia Shared con el WASM de Configuracion.</summary>
public static class OperacionesRemotas
{
    /// <summary>
    /// Lowercase literals repeated in the client and VFP; changing one means changing them all.
    /// </summary>
    public const string Resumen = "resumen";
    public const string Seccion = "seccion";
    public const string Buscar = "buscar";
    public const string Probar = "probar";
    public const string Grabar = "grabar";
    public const string Alta = "alta";
    public const string Baja = "baja";
    public const string Historial = "historial";
    public const string Deshacer = "deshacer";
}
