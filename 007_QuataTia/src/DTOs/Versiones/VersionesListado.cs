/*
 * Holds the data for an article's version history: a listing of timeline items with type and user
 * lookups, the detail of one item with its record and field changes, a revert request that names
 * records by table and key, and a preview of what a revert would do. The classes only hold data
 * and nest one another. VersionItemDTO serves both as a listing row and as the detail header, and
 * VersionCampoDTO is shared by the detail records and the preview records. A new object has no
 * null strings or lists, because strings start empty and lists start as empty lists; only members
 * typed with ? start out null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace QuataTia.DTOs.Versiones;

/// <summary>
/// El historial de versiones de un artículo.
/// </summary>
public class VersionesListadoDTO
{
    public List<VersionItemDTO> Items { get; set; } = new();

    /// <summary>
    /// Tipos and Usuarios are lookup lists kept beside Items, and Recortado and SinEstructura are
    /// plain flags.
    /// </summary>
    public List<VersionTipoDTO> Tipos { get; set; } = new();
    public List<VersionUsuarioDTO> Usuarios { get; set; } = new();
    public bool Recortado { get; set; }

    public bool SinEstructura { get; set; }
}

/// <summary>
/// Un evento de la timeline.
/// </summary>
public class VersionItemDTO
{
    public int Numero { get; set; }
    public DateTime Fecha { get; set; }
    public string Hora { get; set; } = "";

    /// <summary>
    /// Short, the same type as VersionUsuarioDTO.Numero, with the user's name carried as text in
    /// Usuario beside it.
    /// </summary>
    public short UsuarioNumero { get; set; }
    public string Usuario { get; set; } = "";

    public string? OrigenTexto { get; set; }
    public string? Modelo { get; set; }

    public string Origen { get; set; } = "";

    public string Tipo { get; set; } = "";

    public string TipoEtiqueta { get; set; } = "";

    public string Accion { get; set; } = "";
    public string Titulo { get; set; } = "";

    public int Cantidad { get; set; }

    public List<string> Campos { get; set; } = new();
    public string Estado { get; set; } = "";

    /// <summary>
    /// Revierte and Revertido have the same type as Numero, and both start null.
    /// </summary>
    public int? Revierte { get; set; }
    public int? Revertido { get; set; }

    /// <summary>
    /// PuedeRevertir is a plain flag with its nullable reason text in MotivoNoRevertir, and nothing
    /// in the class ties the two together.
    /// </summary>
    public bool PuedeRevertir { get; set; }
    public string? MotivoNoRevertir { get; set; }

    public string? Proveedor { get; set; }

    public string? Rubro { get; set; }

    public string? Archivo { get; set; }

    public int Suben { get; set; }
    public int Bajan { get; set; }

    public int Altas { get; set; }
    public int Cambios { get; set; }
    public int Bajas { get; set; }

    /// <summary>
    /// Depurada is the only nullable date, while Fecha always holds a value, which is
    /// DateTime.MinValue if it is never set.
    /// </summary>
    public DateTime? Depurada { get; set; }
}

public class VersionTipoDTO
{
    public string Tipo { get; set; } = "";
    public string Etiqueta { get; set; } = "";
    public int Cantidad { get; set; }
}

public class VersionUsuarioDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = "";
}

/// <summary>
/// Los cambios que el movimiento aplicó a los registros.
/// </summary>
public class VersionDetalleDTO
{
    /// <summary>
    /// Cabecera starts as an empty VersionItemDTO rather than null, so until it is filled its
    /// fields read as zero and empty strings.
    /// </summary>
    public VersionItemDTO Cabecera { get; set; } = new();

    public List<VersionRegistroDTO> Registros { get; set; } = new();

    public List<VersionArchivoDTO> Archivos { get; set; } = new();

    public List<VersionItemDTO> Reversiones { get; set; } = new();

    public List<string> NoVuelven { get; set; } = new();

    public string? Pedido { get; set; }
    public string? Charla { get; set; }
    public string? Borrador { get; set; }
    public int? Importacion { get; set; }

    /// <summary>
    /// TotalRegistros is set on its own and is not computed from Registros.Count, so the two can
    /// differ.
    /// </summary>
    public int TotalRegistros { get; set; }
}

public class VersionRegistroDTO
{
    public string Tabla { get; set; } = "";
    public string TablaEtiqueta { get; set; } = "";
    public string Clave { get; set; } = "";
    public string? Descripcion { get; set; }
    public string Operacion { get; set; } = "";

    public List<VersionCampoDTO> Campos { get; set; } = new();

    public int? RevertidoEn { get; set; }
}

/// <summary>
/// Un campo de un registro: antes, después y el valor de hoy.
/// </summary>
public class VersionCampoDTO
{
    public string Campo { get; set; } = "";
    public string Etiqueta { get; set; } = "";

    /// <summary>
    /// Each value is held twice, as text in Antes, Despues and Hoy and as decimal? in the matching
    /// Numero members, with EsNumero as a separate flag, and the class fills neither form from the
    /// other.
    /// </summary>
    public string? Antes { get; set; }
    public string? Despues { get; set; }
    public decimal? AntesNumero { get; set; }
    public decimal? DespuesNumero { get; set; }
    public bool EsNumero { get; set; }

    public bool Oculto { get; set; }
    public string? Hoy { get; set; }
    public decimal? HoyNumero { get; set; }
}

public class VersionClaveDTO
{
    public string Tabla { get; set; } = "";
    public string Clave { get; set; } = "";
}

public class VersionRevertirRequestDTO
{
    /// <summary>
    /// This is the only list in the file that is nullable and starts null, so a request can leave
    /// it out entirely; each entry names a record by the same Tabla and Clave pair that
    /// VersionRegistroDTO carries.
    /// </summary>
    public List<VersionClaveDTO>? Registros { get; set; }

    public string? Borrador { get; set; }
}

/// <summary>
/// Lo que pasaría al revertir, para mostrar antes de confirmar.
/// </summary>
public class VersionVistaPreviaDTO
{
    public int Numero { get; set; }
    public string Titulo { get; set; } = "";

    /// <summary>
    /// Vuelven, SeDanDeBaja, SeDanDeAlta, VuelvenAlAnterior and TotalRegistros are independent
    /// ints, and none of them is derived from Registros or Salteados.
    /// </summary>
    public int Vuelven { get; set; }

    public int SeDanDeBaja { get; set; }

    public int SeDanDeAlta { get; set; }

    public int VuelvenAlAnterior { get; set; }

    public int TotalRegistros { get; set; }

    public List<VersionSalteadoDTO> Salteados { get; set; } = new();

    public List<VersionPreviaRegistroDTO> Registros { get; set; } = new();

    public List<string> NoVuelven { get; set; } = new();

    /// <summary>
    /// Puede and Motivo form the same flag-plus-reason pair as PuedeRevertir and MotivoNoRevertir
    /// on VersionItemDTO.
    /// </summary>
    public bool Puede { get; set; }
    public string? Motivo { get; set; }
}

public class VersionPreviaRegistroDTO
{
    public string Tabla { get; set; } = "";
    public string Clave { get; set; } = "";
    public string? Descripcion { get; set; }
    public string Operacion { get; set; } = "";

    /// <summary>
    /// Vuelve and Motivo form the per-record counterpart of the preview's Puede and Motivo.
    /// </summary>
    public bool Vuelve { get; set; }
    public string? Motivo { get; set; }

    public List<VersionCampoDTO> Campos { get; set; } = new();
}
