using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Piezas compartidas por las tools de tableros de Selrovik: armar el
/// <c>TableroQuien</c> (principal + tiendas del usuario + publicar), el chequeo de la función de plan, el guardado
/// de propuestas, los avisos y el resumen de las páginas.</summary>
internal static class TablerosSelrovik
{
  /// <summary>El «quién» para <c>TableroServicio</c>: el dataset y el vendedor del principal (Model/User, con lo
  /// del JWT como reserva igual que el resto de Selrovik), tiendas = las del usuario (su cuenta), publicar = la
  /// capacidad <c>agent.tableros</c>.</summary>
  internal static TableroQuien Quien(
    ToolExecutionContext context,
    IHttpContextAccessor http,
    ISistemaConfigService sistema)
  {
    var principal = context.Principal;
    ClaimsPrincipal user = http.HttpContext?.User;
    string alias = principal.AliasDatos;
    // If the user type doesn't parse, tipoUsuario stays 0 and no error is raised.
    int.TryParse(principal.TipoUsuario, out var tipoUsuario);
    // The seller number comes from the JWT "UserId" claim when it parses. Otherwise it falls back
    // to the principal's account, then its seller, then 0.
    int vendedor = int.TryParse(user?.FindFirstValue("UserId"), out var userId)
      ? userId : principal.Alcance.Cuenta ?? principal.Alcance.Vendedor ?? 0;
    var usuarioClaim = user?.FindFirstValue("User");
    // An empty or missing "User" claim falls back to principal.Usuario, and " (Selrovik)" is always
    // appended.
    string quien = ((usuarioClaim is { Length: > 0 }) ? usuarioClaim : principal.Usuario) + " (Selrovik)";
    bool root = principal.EsRoot;
    // Root passes every permission check without querying the system service. Everyone else is
    // checked against the data alias.
    return new TableroQuien(
      alias,
      tipoUsuario,
      vendedor,
      quien,
      root,
      context.GrantedCapabilities.Contains("agent.tableros"),
      codigo => root ? Task.FromResult(true) : sistema.TienePermisoAsync(alias, codigo),
      null);
  }

  /// <summary>Si la función Tableros no está habilitada para el alias de la conversación, el error para responder
  /// (el catálogo ya descarta la tool en ese caso, pero una conversación vieja o una agencia la llamarían igual).</summary>
  internal static ToolResult SinFuncion(IConfiguration configuracion, ToolExecutionContext context)
  {
    if (!FuncionesEmpresaHelper.Habilitada(configuracion, "Tableros", context.Principal.AliasDatos))
    {
      return ToolResult.Error(
        "Los tableros no están habilitados para esta empresa (función Tableros). Lo prende el equipo de Sabio.");
    }

    // Null means the feature is enabled and the caller can go on. Any non-null result should be
    // returned as is.
    return null;
  }

  /// <summary>La tarjeta para el panel y la miniatura: nombre, descripción, cada página resumida en una línea,
  /// el aspecto de la primera página y la miniatura de su escritorio.</summary>
  internal static TableroPropuestaDTO Propuesta(
    TableroDefinicionDTO t, List<TableroAvisoDTO> avisos, bool publicado, string aliasDestino)
  {
    // With no pages, primera is null and Miniatura is never assigned here.
    var primera = t.Paginas.FirstOrDefault();
    var propuesta = new TableroPropuestaDTO
    {
      Id = t.Codigo,
      Codigo = t.Codigo,
      Nombre = t.Nombre,
      Descripcion = t.Descripcion,
      Dispositivos = t.Dispositivos,
      Publicado = publicado,
      AliasDestino = aliasDestino,
      Avisos = avisos,
      Resumen = t.Paginas.Select(ResumenPagina).ToList(),
      Aspecto = t.AspectoDe(primera),
    };
    if (primera is not null)
    {
      // Each desktop cell is matched to its visual by id, ignoring case, and the first match wins.
      // Cells that point at no visual are dropped from the thumbnail.
      propuesta.Miniatura = primera.Escritorio
        .Select(c => (c, v: primera.Visuales.FirstOrDefault(v =>
          string.Equals(v.Id, c.Visual, StringComparison.OrdinalIgnoreCase))))
        .Where(x => x.v is not null)
        .Select(x => new TableroMiniaturaDTO
        {
          Tipo = x.v.Tipo,
          Titulo = x.v.Titulo,
          X = x.c.X,
          Y = x.c.Y,
          W = x.c.W,
          H = x.c.H,
          Color = x.v.Color,
        })
        .ToList();
    }

    return propuesta;
  }

  internal sealed class Guardada
  {
    public string Codigo { get; set; } = string.Empty;

    public string AliasDestino { get; set; }

    public string SesionId { get; set; }
  }

  /// <summary>Una página resumida en una línea para la respuesta y el panel ("Compras por país: 2 × barras,
  /// matriz (cada 5 min)").</summary>
  internal static string ResumenPagina(TableroPaginaDTO p)
  {
    // GroupBy keeps the order in which each type first appears. For example, barras, matriz,
    // barras gives "2 × barras, matriz".
    var visuales = p.Visuales.Count == 0
      ? "sin visuales"
      : string.Join(", ", p.Visuales
        .GroupBy(v => v.Tipo)
        .Select(g => g.Count() == 1 ? TableroVisualTipos.Nombre(g.Key) : $"{g.Count()} × {TableroVisualTipos.Nombre(g.Key)}"));
    // The precedence is page data first, then cube, then SQL. A query with none of the three reads
    // "sin consulta".
    string consulta = !string.IsNullOrWhiteSpace(p.Consulta.Pagina)
      ? "datos de la página " + p.Consulta.Pagina
      : !string.IsNullOrWhiteSpace(p.Consulta.Cubo)
      ? $"cubo {p.Consulta.Cubo}, cada {p.Consulta.CadaMinutos} min"
      : string.IsNullOrWhiteSpace(p.Consulta.Sql)
      ? "sin consulta"
      : $"cada {p.Consulta.CadaMinutos} min";
    return $"{p.Nombre}: {visuales} ({consulta})";
  }

  /// <summary>La tarjeta al panel: guarda la propuesta (lo que se confirma al apretar «Crear») y emite el hecho
  /// con la cantidad de visuales de la miniatura como renglones y la cantidad de páginas como total.</summary>
  internal static async Task TarjetaAsync(
    RalbeTiaPropuestaStore propuestas,
    ToolExecutionContext context,
    TableroPropuestaDTO tarjeta,
    bool preparado,
    CancellationToken ct)
  {
    var principal = context.Principal;
    // AliasDestino is only stored when the conversation is looking at another company's data.
    // Otherwise it stays null.
    string id = propuestas.Guardar(principal.Alias, principal.Usuario, "tablero",
      new Guardada
      {
        Codigo = tarjeta.Codigo,
        AliasDestino = principal.ConsultaOtraEmpresa ? principal.AliasDatos : null,
        SesionId = context.Emitter.SessionId,
      },
      tarjeta.Codigo);
    propuestas.AnotarTurno(principal.Alias, principal.Usuario, "tablero", id, context.Emitter.TurnId);
    await context.Emitter.EmitFactAsync(
      global::RalbeTia.Sdk.Events.AgentEventType.AccountCard,
      new Dictionary<string, object>
      {
        ["tipo"] = "tablero",
        ["preparado"] = preparado,
        ["propuesta"] = id,
        ["cuentaDescripcion"] = tarjeta.Nombre,
        ["comprobante"] = tarjeta.Codigo,
        ["renglones"] = tarjeta.Miniatura.Count,
        ["total"] = tarjeta.Resumen.Count == 1 ? "1 página" : $"{tarjeta.Resumen.Count} páginas",
      },
      ct).ConfigureAwait(false);
  }

  internal static void Avisos(System.Text.StringBuilder sb, IEnumerable<TableroAvisoDTO> avisos)
  {
    // OrderBy is stable, so errors come first and each level keeps its original order.
    var lista = avisos.OrderBy(a => a.Nivel == "error" ? 0 : 1).ToList();
    if (lista.Count == 0)
    {
      return;
    }

    sb.Append("\nPara revisar (los «error» no dejan publicar):\n");
    // At most 25 warnings are listed. For example, 30 warnings gives 25 lines plus "- … y 5 más.".
    foreach (var aviso in lista.Take(25))
    {
      sb.Append("- ").Append(aviso.Nivel).Append(aviso.Pagina is null ? string.Empty : " · " + aviso.Pagina)
        .Append(aviso.Visual is null ? string.Empty : " · " + aviso.Visual)
        .Append(": ").Append(aviso.Texto).Append('\n');
    }

    if (lista.Count > 25)
    {
      sb.Append($"- … y {lista.Count - 25} más.\n");
    }
  }

  /// <summary>El estado de una página visible para responder (hecho sobre los datos, no editable).</summary>
  internal static string Estado(TableroEstadoPaginaDTO e)
  {
    return e.Estado switch
    {
      "ok" => $"Datos leídos el {e.Fecha:dd/MM HH:mm} ({e.Filas:N0} filas)" + (e.Proxima is { } p ? $"; la próxima lectura es a las {p:HH:mm}." : "."),
      "cargando" => "La página se está leyendo por primera vez: todavía no hay números (en unos minutos sí).",
      "error" => "La última lectura falló: " + e.Error + (e.Fecha is { } f1 ? $" Los números son de la lectura anterior ({f1:dd/MM HH:mm})." : string.Empty),
      "dormido" => "Nadie lo abrió en 14 días y dejó de actualizarse; ya se pidió leerlo."
        + (e.Fecha is { } f2 ? $" Los números son del {f2:dd/MM HH:mm}." : string.Empty),
      _ => "Todavía no hay datos." + (string.IsNullOrWhiteSpace(e.Error) ? string.Empty : " " + e.Error),
    };
  }

  /// <summary>
  /// es-AR uses a dot for thousands and a comma for decimals, so 1234.5 prints as "1.234,5".
  /// </summary>
  private static readonly System.Globalization.CultureInfo Ar = System.Globalization.CultureInfo.GetCultureInfo("es-AR");

  /// <summary>Un número ya con su formato — lo que la empresa VE, no el número crudo de la consulta: pesos con
  /// signo y miles (y sin decimales a partir de 100), dólares, porcentajes con el signo.</summary>
  internal static string Numero(double? valor, string formato)
  {
    // Null and NaN both print as a dash, so gaps never show up as 0.
    if (valor is null || double.IsNaN(valor.Value))
    {
      return "—";
    }

    double v = valor.Value;
    return formato switch
    {
      "pesos" => "$ " + v.ToString(Math.Abs(v) >= 100 ? "N0" : "N2", Ar),
      "dolares" => "US$ " + v.ToString(Math.Abs(v) >= 100 ? "N0" : "N2", Ar),
      "porcentaje" => (v * 100).ToString("N1", Ar) + " %", // la fracción 0-1 → el 23,4 % que ve la empresa
      "porcentaje_valor" => v.ToString("N1", Ar) + " %", // el valor ya es el porcentaje
      "entero" => v.ToString("N0", Ar),
      _ => v.ToString(Math.Abs(v) >= 1000 ? "N0" : "N2", Ar),
    };
  }

  /// <summary>Un resultado resumido en texto: los números que calculó la consulta y los avisos (topes, la página
  /// que no existe) — para que Selrovik los diga o revise sin crear nada.</summary>
  internal static void Resultado(System.Text.StringBuilder sb, string titulo, TableroResultadoDTO r, int maxFilas)
  {
    sb.Append("### ").Append(titulo).Append(" (").Append(TableroVisualTipos.Nombre(r.Tipo)).Append(")\n");
    // A calculation error ends the output right after the heading, so the trailing Aviso line is
    // skipped as well.
    if (!string.IsNullOrWhiteSpace(r.Error))
    {
      sb.Append("No se pudo calcular: ").Append(r.Error).Append('\n');
      return;
    }

    switch (r.Tipo)
    {
      case "kpi":
      case "medidor":
        sb.Append("Valor: ").Append(Numero(r.Valor, r.Formato));
        if (r.Anterior is { } antes)
        {
          sb.Append(" · contra ").Append(r.AnteriorTexto ?? "el período anterior").Append(": ").Append(Numero(antes, r.Formato));
          if (r.Valor is { } cuanto && antes != 0)
          {
            // The change is measured against the absolute value of the previous one, so a negative
            // baseline still gives the direction. For example, 80 then 100 gives "+25,0 %", and no
            // change prints "0". It is skipped when the previous value is 0.
            sb.Append(" (").Append(((cuanto - antes) / Math.Abs(antes) * 100).ToString("+0.0;-0.0;0", Ar)).Append(" %)");
          }
        }

        if (r.Meta is { } meta)
        {
          sb.Append(" · meta ").Append(Numero(meta, r.Formato))
            .Append(r.Valor is { } hasta && meta != 0 ? " (" + (hasta / meta * 100).ToString("N0", Ar) + " % cumplido)" : string.Empty);
        }

        sb.Append('\n');
        break;
      case "tabla":
      case "matriz":
        if (r.Columnas is { Count: > 0 })
        {
          sb.Append(string.Join(" | ", r.Columnas)).Append('\n');
        }

        // A null row list is treated as empty. Only maxFilas rows are printed, and the rest are
        // counted below.
        foreach (var fila in (r.Filas ?? new List<TableroFilaDTO>()).Take(maxFilas))
        {
          // Indentation is two spaces per nesting level, and empty keys are left out of the row
          // label.
          sb.Append(new string(' ', fila.Nivel * 2))
            .Append(string.Join(" | ", fila.Claves.Where(c => c.Length > 0))).Append(fila.Subtotal ? " (subtotal)" : string.Empty)
            .Append(" | ")
            .Append(string.Join(" | ", fila.Valores.Select((v, i) => Numero(v, r.Formatos?.ElementAtOrDefault(i) ?? r.Formato))))
            .Append('\n');
        }

        if ((r.Filas?.Count ?? 0) > maxFilas)
        {
          sb.Append($"… {r.Filas.Count - maxFilas} filas más.\n");
        }

        if (r.Total is { } total)
        {
          sb.Append("Total | ").Append(string.Join(" | ", total.Valores.Select((v, i) => Numero(v, r.Formatos?.ElementAtOrDefault(i) ?? r.Formato)))).Append('\n');
        }

        break;
      case "dispersion":
        foreach (var p in (r.Puntos ?? new List<TableroPuntoDTO>()).Take(maxFilas))
        {
          // Scatter coordinates use no format, so they follow the generic rule with 2 decimals
          // below 1000.
          sb.Append(p.Nombre).Append(": x ").Append(Numero(p.X, null)).Append(", y ").Append(Numero(p.Y, null))
            .Append(p.Z is { } z ? ", tamaño " + Numero(z, null) : string.Empty).Append('\n');
        }

        break;
      case "arbol":
        foreach (var nodo in (r.Nodos ?? new List<TableroNodoDTO>()).Take(maxFilas))
        {
          sb.Append(nodo.Nombre).Append(": ").Append(Numero(nodo.Valor, r.Formato))
            .Append(nodo.Hijos is { Count: > 0 } hijos ? " (" + string.Join(", ", hijos.Take(5).Select(h => h.Nombre + " " + Numero(h.Valor, r.Formato))) + ")" : string.Empty).Append('\n');
        }

        break;
      case "descomposicion":
        // Every breakdown level is printed, while each level's items are capped at maxFilas.
        foreach (var nivel in r.Niveles ?? new List<TableroNivelDTO>())
        {
          sb.Append(nivel.Etiqueta).Append(nivel.Seleccionado is null ? string.Empty : " (elegido " + nivel.Seleccionado + ")").Append(": ")
            .Append(string.Join(", ", nivel.Items.Take(maxFilas).Select(m => m.Valor + " " + Numero(m.Medida, r.Formato))))
            .Append('\n');
        }

        break;
      case "segmentador":
        // A minimum or maximum on its own is enough to show a range, and the missing end prints as
        // a dash.
        if (r.Minimo is not null || r.Maximo is not null)
        {
          sb.Append("Rango: ").Append(Numero(r.Minimo, r.Formato)).Append(" a ").Append(Numero(r.Maximo, r.Formato)).Append('\n');
        }
        else
        {
          sb.Append("Opciones: ").Append(string.Join(", ", (r.Miembros ?? new List<TableroMiembroDTO>())
            .Take(maxFilas)
            .Select(m => m.Valor + (m.Medida is { } medida ? $" ({Numero(medida, r.Formato)})" : string.Empty)))).Append('\n');
        }

        break;
      case "texto":
        foreach (var (texto, valor) in r.Valores ?? new Dictionary<string, double?>())
        {
          sb.Append('{').Append(texto).Append("} = ")
            .Append(Numero(valor, r.FormatosValores?.GetValueOrDefault(texto) ?? r.Formato)).Append('\n');
        }

        break;
      default: // barras, lineas, embudo, burbujas y las que no reconozca
        // Reference series are kept out of the regular columns. Only the first one found is shown,
        // as the last column.
        var series = r.Series.Where(s => !s.Referencia).ToList();
        var referencia = r.Series.FirstOrDefault(s => s.Referencia);
        // A header is only needed with several series or a reference. A single series reads
        // clearly as "category: value".
        if (series.Count > 1 || referencia is not null)
        {
          sb.Append(r.CampoEje ?? "Categoría").Append(" | ")
            .Append(string.Join(" | ", series.Select(s => s.Nombre))).Append(referencia is null ? string.Empty : " | " + referencia.Nombre).Append('\n');
        }

        for (int i = 0; i < r.Categorias.Count && i < maxFilas; i++)
        {
          sb.Append(r.Categorias[i]).Append(": ")
            .Append(string.Join(" | ", series.Select(s => Numero(s.Valores.ElementAtOrDefault(i), s.Formato ?? r.Formato))));
          if (referencia is not null)
          {
            sb.Append(" | ").Append(Numero(referencia.Valores.ElementAtOrDefault(i), referencia.Formato ?? r.Formato));
          }

          sb.Append('\n');
        }

        if (r.Categorias.Count > maxFilas)
        {
          sb.Append($"… {r.Categorias.Count - maxFilas} categorías más.\n");
        }

        // This is independent of the maxFilas cap: the query may have returned fewer categories
        // than exist, so both notes can appear together.
        if (r.TotalCategorias > r.Categorias.Count)
        {
          sb.Append($"(Se muestran {r.Categorias.Count} de {r.TotalCategorias}.)\n");
        }

        break;
    }

    if (!string.IsNullOrWhiteSpace(r.Aviso))
    {
      sb.Append("Aviso: ").Append(r.Aviso).Append('\n');
    }
  }
}
