namespace QuataTia.DTOs.Exportaciones;

/// <summary>
/// Una plantilla de filtro — la receta de cómo se pide una cosa concreta: un cliente, una fecha,
/// un número con qué decimales.
///
/// La misma receta para todos los proyectos, como los esquemas del Centro de
/// Exportaciones. La tabla de abajo la comparten todos — la forma de preguntar por un cliente no
/// cambia entre Auction y Wellaria.
/// </summary>
public sealed class PlantillaDeFiltro
{
    /// <summary>
    /// The code is what gets stored in Plantilla; Tipo is a number whose meaning is handled
    /// wherever the input is drawn.
    /// </summary>
    public required string Codigo { get; init; }
    public required string Nombre { get; init; }
    public required string Grupo { get; init; }
    public required int Tipo { get; init; }

    /// <summary>Donde ir a buscar las opciones — null cuando no hay a quién ir (un texto, una fecha).</summary>
    public string? Tabla { get; init; }
    /// <summary>
    /// Column shown from Tabla.
    /// </summary>
    public string? Campo { get; init; }

    /// <summary>Palabras que se buscan en el nombre de la casilla para sugerir esta plantilla.</summary>
    public string[] Palabras { get; init; } = [];

    /// <summary>Si deja elegir varios valores.</summary>
    public bool AdmiteVarios { get; init; } = true;

    /// <summary>Una casilla que viene mirando otra — rubro → subrubro.</summary>
    public string? Padre { get; init; }
    /// <summary>
    /// Column of this table that points to the parent filter.
    /// </summary>
    public string? CampoPadre { get; init; }

    /// <summary>
    /// Hay que buscarla a medida que se escribe y no bajar toda — una tabla de decenas de miles de
    /// filas no se puede mostrar en un selector nativo.
    /// </summary>
    public bool TablaGrande { get; init; }
}

/// <summary>
/// Shared catalogue of filter templates with their lookup by code, by table and by input name.
/// </summary>
public static class PlantillasDeFiltro
{
    public const string Cliente = "cliente";
    public const string Proveedor = "proveedor";
    public const string Cuenta = "cuenta";
    public const string Vendedor = "vendedor";
    public const string Usuario = "usuario";
    public const string Articulo = "articulo";
    public const string Rubro = "rubro";
    public const string Subrubro = "subrubro";
    public const string Marca = "marca";
    public const string Deposito = "deposito";
    public const string Periodo = "periodo";
    public const string MesAnio = "mes-anio";

    /// <summary>
    /// Una lista de opciones escritas a mano en el informe — no están en ninguna tabla.
    /// </summary>
    public const string ListaFija = "lista-fija";

    /// <summary>
    /// La opción sale de correr un SELECT que escribe el desarrollador en el informe — para una
    /// lista que no está en ninguna tabla.
    /// </summary>
    public const string Consulta = "consulta";

    /// <summary>
    /// Tipo shared by every template that looks its value up in a table.
    /// </summary>
    private const int Buscador = 50;

    public static PlantillaDeFiltro? Buscar(string? codigo)
    {
        // Match is ordinal and case-insensitive; a blank code gives null.
        return string.IsNullOrWhiteSpace(codigo)
            ? null
            : Todas.FirstOrDefault(p => string.Equals(p.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// La receta de una tabla en particular, para los filtros que se conectan solos y no llevan
    /// plantilla detrás.
    /// </summary>
    public static PlantillaDeFiltro? DeTabla(string? tablafo)
    {
        // Tabla is compared after Trim and ignoring case; when several templates share a table,
        // the first in Todas wins.
        if (string.IsNullOrWhiteSpace(tablafo))
        {
            return null;
        }

        // CUENTAS la comparten cliente, proveedor y cuenta: sin saber cuál es, va la cuenta.
        if (string.Equals(tablafo.Trim(), "CUENTAS", StringComparison.OrdinalIgnoreCase))
        {
            return Buscar(Cuenta);
        }

        // Templates with no table never match here.
        return Todas.FirstOrDefault(p => string.Equals(p.Tabla, tablafo.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// La plantilla según el nombre de la casilla — null si no sale con nada. Gana la palabra más larga.
    ///
    /// Una palabra de menos de seis letras tiene que ser la casilla entera o una de sus partes,
    /// para que una casilla que solo arranca igual no la agarre mal.
    /// </summary>
    public static PlantillaDeFiltro? Sugerir(string? nombre)
    {
        // The name is taken in uppercase, without a leading '@' and without accents, to line up
        // with the uppercase Palabras. Example: "@Año" becomes "ANO".
        string sobre = (nombre ?? string.Empty).Trim().TrimStart('@').ToUpperInvariant()
            .Replace('Á', 'A').Replace('É', 'E').Replace('Í', 'I').Replace('Ó', 'O')
            .Replace('Ú', 'U').Replace('Ñ', 'N');

        if (sobre.Length == 0)
        {
            return null;
        }

        PlantillaDeFiltro? mejor = null;
        int largo = 0;

        foreach (PlantillaDeFiltro plantilla in Todas)
        {
            foreach (string palabra in plantilla.Palabras)
            {
                // Strict "<=" means that on equal length the template seen first keeps the match,
                // so the order of Todas settles ties.
                if (palabra.Length <= largo || !Coincide(sobre, palabra))
                {
                    continue;
                }

                mejor = plantilla;
                largo = palabra.Length;
            }
        }

        return mejor;
    }

    private static bool Coincide(string texto, string palabra)
    {
        // Six letters or more can match anywhere in the name: "CODIGOCLIENTE" picks "CLIENTE".
        if (palabra.Length >= 6)
        {
            return texto.Contains(palabra, StringComparison.Ordinal);
        }

        if (texto == palabra)
        {
            return true;
        }

        // Shorter words must be a whole part: "CLI_DESDE" matches "CLI", but "CLIMA" does not.
        return texto.Split([' ', '_', '.', ':', '-', '/'], StringSplitOptions.RemoveEmptyEntries)
                    .Any(p => p == palabra);
    }

    /// <summary>
    /// Order matters: it breaks ties in Sugerir and in DeTabla. Entries with an empty Palabras list
    /// are never suggested and have to be chosen by code.
    /// </summary>
    public static readonly IReadOnlyList<PlantillaDeFiltro> Todas =
    [
        // ——— Personas ———
        new() { Codigo = Cliente, Nombre = "Cliente", Grupo = "Personas", Tipo = Buscador,
            Tabla = "CUENTAS", Campo = "NOMBRE", TablaGrande = true, Palabras = ["CLIENTE", "CLI"] },
        new() { Codigo = Proveedor, Nombre = "Proveedor", Grupo = "Personas", Tipo = Buscador,
            Tabla = "CUENTAS", Campo = "NOMBRE", TablaGrande = true, Palabras = ["PROVEEDOR", "PROV"] },
        new() { Codigo = Cuenta, Nombre = "Cuenta", Grupo = "Personas", Tipo = Buscador,
            Tabla = "CUENTAS", Campo = "NOMBRE", TablaGrande = true, Palabras = ["CUENTA", "CTA", "CTACTE"] },
        new() { Codigo = Vendedor, Nombre = "Vendedor", Grupo = "Personas", Tipo = Buscador,
            Tabla = "VENDEDORES", Campo = "NOMBRE", Palabras = ["VENDEDOR", "VEN", "NVEN"] },
        new() { Codigo = Usuario, Nombre = "Usuario", Grupo = "Personas", Tipo = Buscador,
            Tabla = "USUARIOS", Campo = "NOMBRE", Palabras = ["USUARIO", "USU"] },
        new() { Codigo = "chofer", Nombre = "Chofer", Grupo = "Personas", Tipo = Buscador,
            Tabla = "CHOFERES", Campo = "NOMBRE", Palabras = ["CHOFER"] },
        new() { Codigo = "transporte", Nombre = "Transporte", Grupo = "Personas", Tipo = Buscador,
            Tabla = "TRANSPORTES", Campo = "NOMBRE", Palabras = ["TRANSPORTE", "TRANSP"] },

        // ——— Artículos ———
        new() { Codigo = Articulo, Nombre = "Artículo", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "ARTICULOS", Campo = "DESCRI", TablaGrande = true, Palabras = ["ARTICULO", "ART", "CODART"] },
        new() { Codigo = Rubro, Nombre = "Rubro", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "RUBROS_ART", Campo = "NOMBRE", Palabras = ["RUBRO", "RUB"] },
        new() { Codigo = Subrubro, Nombre = "Subrubro", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "SUBRUBROS_ART", Campo = "NOMBRE", Padre = Rubro, CampoPadre = "RUBRO",
            Palabras = ["SUBRUBRO", "SUBRUB", "SUB"] },
        new() { Codigo = Marca, Nombre = "Marca", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "MARCA", Campo = "NOMBRE", Palabras = ["MARCA"] },
        new() { Codigo = "modelo", Nombre = "Modelo", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "MODELO", Campo = "NOMBRE", Padre = Marca, CampoPadre = "MARCA", Palabras = ["MODELO"] },
        new() { Codigo = "tipo-producto", Nombre = "Tipo de producto", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "TIPO_PRODUCTO", Campo = "NOMBRE", Palabras = ["TIPPRO", "TIPOPROD"] },
        new() { Codigo = "ubicacion", Nombre = "Ubicación", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "UBICACIONES_ART", Campo = "NOMBRE", Padre = Deposito, CampoPadre = "DEPOSI",
            Palabras = ["UBICACION", "UBI"] },
        new() { Codigo = "lista-precios", Nombre = "Lista de precios", Grupo = "Artículos", Tipo = Buscador,
            Tabla = "LISTAPRECIOS", Campo = "DESCRI", Palabras = ["LISTA", "LISPRE"] },

        // ——— Lugar ———
        new() { Codigo = Deposito, Nombre = "Depósito", Grupo = "Lugar", Tipo = Buscador,
            Tabla = "DEPOSITOS", Campo = "NOMBRE", Palabras = ["DEPOSITO", "DEP", "DEPOSI"] },
        new() { Codigo = "sucursal", Nombre = "Sucursal", Grupo = "Lugar", Tipo = Buscador,
            Tabla = "SUCURSALES", Campo = "NOMBRE", Palabras = ["SUCURSAL", "SUC"] },
        new() { Codigo = "zona", Nombre = "Zona", Grupo = "Lugar", Tipo = Buscador,
            Tabla = "ZONAS", Campo = "NOMBRE", Palabras = ["ZONA"] },
        new() { Codigo = "provincia", Nombre = "Provincia", Grupo = "Lugar", Tipo = Buscador,
            Tabla = "PROVINCIAS", Campo = "NOMBRE", Palabras = ["PROVINCIA", "PROVIN"] },
        new() { Codigo = "localidad", Nombre = "Localidad", Grupo = "Lugar", Tipo = Buscador,
            Tabla = "LOCALIDADES", Campo = "NOMBRE", Padre = "provincia", CampoPadre = "PROVIN",
            TablaGrande = true, Palabras = ["LOCALIDAD", "LOCALI"] },
        new() { Codigo = "ruta", Nombre = "Ruta", Grupo = "Lugar", Tipo = Buscador,
            Tabla = "RUTAS", Campo = "NOMBRE", Palabras = ["RUTA"] },

        // ——— Papeles ———
        new() { Codigo = "comprobante", Nombre = "Comprobante", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "COMPROBANTES", Campo = "DESCRI", Palabras = ["COMPRO", "COMPROBANTE"] },
        new() { Codigo = "estado", Nombre = "Estado", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "ESTADOSNOCON", Campo = "NOMBRE", Palabras = ["ESTADO"] },
        new() { Codigo = "centro-costo", Nombre = "Centro de costo", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "CENTROS_COSTO", Campo = "NOMBRE", Palabras = ["CCOSTO", "CENCOS", "CENTRO"] },
        new() { Codigo = "cuenta-contable", Nombre = "Cuenta contable", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "PLANCUENTAS", Campo = "DESCRI", TablaGrande = true,
            Palabras = ["PLANCTA", "CTACON", "PLANCUENTA"] },
        new() { Codigo = "banco", Nombre = "Banco", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "BANCOS", Campo = "NOMBRE", Palabras = ["BANCO"] },
        new() { Codigo = "caja", Nombre = "Caja", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "CAJAS", Campo = "NOMBRE", Palabras = ["CAJA"] },
        new() { Codigo = "moneda", Nombre = "Moneda", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "MONEDAS", Campo = "NOMBRE", Palabras = ["MONEDA", "MON"] },
        new() { Codigo = "actividad", Nombre = "Actividad", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "ACTIVIDADES", Campo = "NOMBRE", Palabras = ["ACTIVIDAD", "ACTIVI"] },
        new() { Codigo = "categoria", Nombre = "Categoría", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "CATEGORIAS", Campo = "NOMBRE", Palabras = ["CATEGORIA", "CATEGO"] },
        new() { Codigo = "convenio", Nombre = "Convenio", Grupo = "Papeles", Tipo = Buscador,
            Tabla = "CONVENIOS", Campo = "NOMBRE", Palabras = ["CONVENIO"] },

        // ——— Tiempo ———
        new() { Codigo = "fecha", Nombre = "Fecha", Grupo = "Tiempo", Tipo = 40,
            AdmiteVarios = false, Palabras = ["FECHA"] },
        new() { Codigo = "mes", Nombre = "Mes", Grupo = "Tiempo", Tipo = 90,
            AdmiteVarios = false, Palabras = ["MES"] },
        new() { Codigo = "anio", Nombre = "Año", Grupo = "Tiempo", Tipo = 80,
            AdmiteVarios = false, Palabras = ["ANIO", "ANO"] },

        // ——— Lo libre ———
        new() { Codigo = ListaFija, Nombre = "Lista a mano", Grupo = "Libres", Tipo = 10, Palabras = [] },
        new() { Codigo = Consulta, Nombre = "Desde una consulta", Grupo = "Libres", Tipo = 10, Palabras = [] },
        new() { Codigo = "si-no", Nombre = "Sí o no", Grupo = "Libres", Tipo = 60,
            AdmiteVarios = false, Palabras = ["CHK", "SOLO"] },
        new() { Codigo = "texto", Nombre = "Texto", Grupo = "Libres", Tipo = 10,
            AdmiteVarios = false, Palabras = [] },
        new() { Codigo = "numero", Nombre = "Número", Grupo = "Libres", Tipo = 20,
            AdmiteVarios = false, Palabras = [] },
        new() { Codigo = "monto", Nombre = "Monto", Grupo = "Libres", Tipo = 240,
            AdmiteVarios = false, Palabras = ["MONTO", "IMPORTE"] },
        new() { Codigo = "cuit", Nombre = "CUIT", Grupo = "Libres", Tipo = 30,
            AdmiteVarios = false, Palabras = ["CUIT"] }
    ];

    /// <summary>
    /// Las tablas que usa este mapa — el proyecto decide su apodo al armar el SELECT.
    /// Sin distinguir mayúsculas, para que "CUENTAS" y "Cuentas" no se cuenten dos veces.
    /// </summary>
    public static readonly IReadOnlySet<string> Tablas =
        new HashSet<string>(Todas.Where(p => p.Tabla is not null).Select(p => p.Tabla!),
            StringComparer.OrdinalIgnoreCase);
}
