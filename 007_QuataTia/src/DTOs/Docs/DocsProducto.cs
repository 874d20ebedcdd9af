namespace QuataTia.DTOs.Docs;

/// <summary>
/// Un producto (por qué app entrás al software: el ERP por navegador, MelvaZa escritorio…).
/// Cada módulo que pertenece a uno solo aparece bajo ese producto.
/// </summary>
public sealed record DocsProducto(string Id, string Nombre, string Descripcion, string Icono);

/// <summary>Los productos que se muestran en la ayuda. Escritorio es general: los módulos que no son de un producto sirven para los dos.</summary>
public static class DocsProductos
{
    /// <summary>
    /// Ids of the two general products; DeProducto gives both of them every module that declares no
    /// Producto, and De falls back to Escritorio when nothing else resolves.
    /// </summary>
    public const string Erp = "erp";
    public const string Escritorio = "escritorio";

    /// <summary>
    /// Order here is the order products are listed; ids must stay unique, since Buscar returns the
    /// first match.
    /// </summary>
    public static readonly IReadOnlyList<DocsProducto> Todos =
    [
        new(Erp, "ERP Web", "MelvaZa en el navegador: el ingreso, tu cuenta y la gestión de tu empresa, pantalla por pantalla.", "globe"),
        new(Escritorio, "MelvaZa Escritorio", "El sistema de escritorio de siempre, en Windows.", "computer"),
        new("buho", "Búho Picking", "La app del depósito para preparar los pedidos.", "package"),
        new("tienda", "Tienda B2B", "La tienda online de tu empresa, con tu logo y tus colores: ahí entran tus clientes y tus vendedores.", "store"),
    ];

    /// <summary>
    /// Case-insensitive match; a null or unknown id gives null rather than throwing.
    /// </summary>
    public static DocsProducto? Buscar(string? id) =>
        Todos.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Producto al que cae una entrada: la entrada dice el suyo, y si no lo dice, el del primer módulo (o escritorio si ninguno declara producto).</summary>
    public static string De(string? producto, IEnumerable<string>? modulos) =>
        Buscar(producto)?.Id
        ?? DocsModulos.Buscar(modulos?.FirstOrDefault())?.Producto
        ?? Escritorio;
}

public static class DocsModulos
{
    /// <summary>
    /// Module ids may repeat product ids ("buho", "tienda"); the two lists are searched separately,
    /// so this does not clash.
    /// </summary>
    public static readonly IReadOnlyList<DocsModulo> Todos =
    [
        new("general", "Primeros pasos", "Ingreso, tu cuenta, usuarios, seguridad y lo que no es de un módulo.", "help-circle"),
        new("portal", "Moverse por el sistema", "Pestañas, buscador, atajos y cómo encontrar cada pantalla.", "monitor"),
        new("ventas", "Ventas y facturación", "Facturas, notas de crédito, remitos y cobranzas.", "invoice"),
        new("compras", "Compras", "Facturas de proveedores, órdenes de compra y remitos.", "cart"),
        new("stock", "Stock y precios", "Artículos, listas de precios y movimientos.", "box"),
        new("contabilidad", "Contabilidad", "Mayor, banco, balance, asientos y diario.", "scale"),
        new("crm", "CRM y WhatsApp", "Tickets, el chat con tus clientes y el Planner.", "message-circle"),
        new("agenda", "Agenda y mail", "Eventos, recordatorios y tu casilla adentro del ERP.", "calendar"),
        new("tableros", "Tableros e informes", "Tableros, exportaciones e impresiones.", "dashboard"),
        new("selrovik", "Selrovik", "Qué le podés pedir y cómo revisar lo que arma.", "selrovik"),
        new("tiendanube", "Tiendanube", "Tu tienda online conectada al ERP: publicaciones, pedidos, facturas y envíos.", "tiendanube", Producto: DocsProductos.Erp, Grupo: "Integraciones"),
        new("mercadolibre", "Mercado Libre", "Tus publicaciones de Mercado Libre conectadas al ERP: precios, stock, ventas, facturas y posventa.", "mercadolibre-color", Producto: DocsProductos.Erp, Grupo: "Integraciones"),
        new("buho", "Búho Picking", "La preparación de pedidos en el depósito.", "package", Producto: "buho"),
        new("tienda", "Tienda B2B", "El catálogo y los pedidos de tus clientes.", "store", Producto: "tienda"),
    ];

    /// <summary>
    /// Same rule as DocsProductos.Buscar: ignores case, null or unknown gives null.
    /// </summary>
    public static DocsModulo? Buscar(string? id) =>
        Todos.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Los módulos que corresponden a un producto.</summary>
    public static IEnumerable<DocsModulo> DeProducto(string producto) =>
        Todos.Where(m => m.Producto == producto
            || (m.Producto is null && producto is DocsProductos.Erp or DocsProductos.Escritorio));
}
