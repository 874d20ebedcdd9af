using System.Globalization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore.Metadata;
using QuataTia.DTOs.Versiones;
using SabioAPI.Extensions;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService
{
    /// <summary>Las columnas que nombran un registro, en el orden en que se buscan.</summary>
    private static readonly string[] ColumnasDescripcion = ["DESCRI", "NOMBRE", "RAZSOC", "DESCRIPCION", "DENOMI", "TITULO"];

    private static readonly FileExtensionContentTypeProvider TiposPorExtension = new();

    /// <summary>La empresa de la sesión.</summary>
    private string? Alias() => _http.HttpContext?.User.GetAlias()?.Trim().ToLowerInvariant();

    /// <summary>El número del usuario de la sesión (claim «UserId»); 0 si no hay.</summary>
    private short Usuari() =>
        short.TryParse(_http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out var u) ? u : (short)0;

    /// <summary>La falla es de una tabla que la base todavía no tiene (estructura vieja).</summary>
    public static bool TablaFalta(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is Npgsql.PostgresException { SqlState: "42P01" }) return true;
            if (e is FirebirdSql.Data.FirebirdClient.FbException fb
                && (fb.Message.Contains("Table unknown", StringComparison.OrdinalIgnoreCase)
                    || fb.Message.Contains("is not defined", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>Una cifra como se muestra (es-AR, hasta cuatro decimales).</summary>
    private static string? Numero(decimal? n) => n?.ToString("#,0.####", CultureInfo.GetCultureInfo("es-AR"));

    /// <summary>El tipo MIME de un archivo adjunto: el grabado si es uno, si no por la extensión del nombre.</summary>
    private static string TipoContenido(string? tipo, string? nombre)
    {
        var t = (tipo ?? "").Trim();
        if (t.Contains('/')) return t;
        return TiposPorExtension.TryGetContentType((nombre ?? "").Trim(), out var mime) ? mime : "application/octet-stream";
    }

    /// <summary>La entidad de la tabla que da nombre al tipo de versión, si es versionable.</summary>
    private static IEntityType? EntidadVersionableDeTipo(SabioDbContext.SabioDbContext db, string? tipo)
    {
        var t = (tipo ?? "").Trim().ToUpperInvariant();
        if (t == "PRECIOS") t = "ARTICULOS";
        var entidad = t.Length == 0 ? null : VersionesModelo.Entidad(db, t);
        return entidad != null && VersionesModelo.Versionable(entidad) ? entidad : null;
    }

    /// <summary>Cómo se llama el registro: su primera columna de descripción con texto.</summary>
    private static string? Descripcion(IEntityType? entidad, Func<IProperty, object?> valor)
    {
        if (entidad == null) return null;
        foreach (var columna in ColumnasDescripcion)
        {
            var prop = VersionesModelo.Propiedad(entidad, columna);
            if (prop == null) continue;
            var texto = VersionesModelo.Texto(valor(prop))?.Trim();
            if (!string.IsNullOrEmpty(texto)) return texto;
        }
        return null;
    }

    /// <summary>
    /// Cómo se llamaba el registro según la bitácora: la foto del alta o la baja; si solo se cambió
    /// campo por campo, el último valor grabado de su columna de descripción.
    /// </summary>
    private static string? Descripcion(IEntityType? entidad, Grupo grupo)
    {
        if (entidad == null) return null;
        if (!string.IsNullOrWhiteSpace(grupo.ConFoto?.Foto))
        {
            var foto = VersionesModelo.LeerFoto(grupo.ConFoto.Foto);
            return Descripcion(entidad, p => foto.TryGetValue(VersionesModelo.Columna(p), out var v) ? (object?)v.texto ?? v.numero : null);
        }
        foreach (var columna in ColumnasDescripcion)
        {
            var cambio = grupo.Cambios.LastOrDefault(r => string.Equals(r.Campo.Trim(), columna, StringComparison.OrdinalIgnoreCase));
            var texto = (cambio?.Destex ?? cambio?.Anttex)?.Trim();
            if (!string.IsNullOrEmpty(texto)) return texto;
        }
        return null;
    }

    /// <summary>Los campos que cambió la versión en el registro, con el valor de antes y el de después.</summary>
    private static List<VersionCampoDTO> Campos(IEntityType? entidad, Grupo grupo)
    {
        var campos = new List<VersionCampoDTO>();
        foreach (var r in grupo.Cambios)
        {
            var campo = r.Campo.Trim().ToUpperInvariant();
            var prop = entidad == null ? null : VersionesModelo.Propiedad(entidad, campo);
            var esNumero = prop != null ? VersionesModelo.EsNumerico(prop) : r.Antnum != null || r.Desnum != null;
            // Las claves y secretos no muestran valores: sólo que cambiaron.
            var oculto = VersionesModelo.EsSecreto(campo);
            campos.Add(new VersionCampoDTO
            {
                Campo = campo,
                Etiqueta = VersionesEtiquetas.Campo(entidad!, campo),
                Antes = oculto ? null : esNumero ? Numero(r.Antnum) : r.Anttex,
                Despues = oculto ? null : esNumero ? Numero(r.Desnum) : r.Destex,
                AntesNumero = oculto || !esNumero ? null : r.Antnum,
                DespuesNumero = oculto || !esNumero ? null : r.Desnum,
                EsNumero = esNumero,
                Oculto = oculto,
            });
        }
        return campos;
    }

    /// <summary>
    /// Lo que no vuelve al deshacer: un registro dado de baja vuelve desde su foto, y la foto no lleva
    /// las columnas binarias (imágenes).
    /// </summary>
    private static List<string> NoVuelven(SabioDbContext.SabioDbContext db, List<Grupo> grupos)
    {
        var salida = new List<string>();
        foreach (var tabla in grupos.Where(g => g.Operac == "BAJA").Select(g => g.Tabla).Distinct())
        {
            var entidad = VersionesModelo.Entidad(db, tabla);
            if (entidad == null) continue;
            foreach (var columna in VersionesModelo.ColumnasQueNoVuelven(entidad))
                salida.Add($"{VersionesEtiquetas.Tabla(tabla)}: {VersionesEtiquetas.Campo(entidad, columna)}");
        }
        return salida;
    }

    private sealed partial class PlanRestauracion
    {
        public string Tabla { get; init; } = "";
        public string Clave { get; init; } = "";
        public string? Nombre { get; set; }
        public string Tipo { get; set; } = "";
        public RestaurarVistaPreviaDTO Vista { get; } = new();

        /// <summary>Cada campo que vuelve: la propiedad, el valor a escribir y lo grabado en la bitácora.</summary>
        public List<(IProperty Prop, object? Valor, decimal? Antnum, string? Anttex)> Valores { get; } = new();
    }
}
