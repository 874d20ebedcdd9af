using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Catalogo;

/// <summary>
/// Estado de cada línea tras una importación. Define qué, cómo se pinta y qué opciones
/// se le ofrecen al usuario en el modal de resultados.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EstadoImportacion
{
    /// <summary>Se agregó la cantidad pedida completa. No se pregunta nada al usuario.</summary>
    Agregado,

    /// <summary>Se agregó pero menos cantidad de la pedida (stock parcial). Ícono info azul.</summary>
    AgregadoParcial,

    /// <summary>Artículo encontrado pero sin stock suficiente. Ícono info azul con leyenda "Pendiente".</summary>
    SinStock,

    /// <summary>Búsqueda sin match en el backend. Ícono triángulo rojo "No encontrado".</summary>
    NoEncontrado,

    /// <summary>El artículo se resolvió pero el POST al carrito falló. Ícono triángulo rojo "Error al cargar".</summary>
    ErrorCarrito
}
