using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Lo que Tiendanube comparte con el ERP: las etiquetas que llevan los atributos de
/// los artículos (<see cref="AtributoEtiquetas"/>) y los artículos a la venta.
/// </summary>
public static class TiendanubeErp
{
  /// <summary>Atributo que se crea si no hay ninguno de texto con este nombre.</summary>
  public const string AtributoDeEtiquetas = "Publicar en";

  /// <summary>La etiqueta que se usa si nadie eligió otra.</summary>
  public const string EtiquetaPorDefecto = "Tiendanube";

  /// <summary><c>Tipoctrl</c> «Texto simple» (<c>Atributos_Tipos</c>).</summary>
  private const int TipoTexto = 10;

  /// <summary><c>Tipoctrl</c> «Combo o lista» (<c>Atributos_Tipos</c>).</summary>
  private const int TipoCombo = 110;

  /// <summary>Perfiles de los artículos que están a la venta.</summary>
  private static readonly short[] PerfilesDeVenta = { 1, 4 };

  /// <summary>
  /// Recorta un texto: vacío o solo espacios cuenta como ningún texto (<c>null</c>).
  /// </summary>
  private static string? Limpio( string? texto ) =>
      string.IsNullOrWhiteSpace( texto ) ? null : texto.Trim( );

  /// <summary>Cuántos artículos a la venta tienen «Venta web» en su ficha (<c>Vtaweb</c>).</summary>
  public static Task<int> AptosWebAsync( SabioDbContext.SabioDbContext db, CancellationToken ct = default ) =>
      db.Articulos.AsNoTracking( ).CountAsync( a => a.Vtaweb == true && PerfilesDeVenta.Contains( a.Perfil ), ct );

  /// <summary>
  /// Los códigos de los artículos de la tienda según el origen de sus reglas.
  /// </summary>
  public static async Task<HashSet<string>> CodigosDeLaTiendaAsync( SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, CancellationToken ct = default ) =>
      new HashSet<string>(
          !string.IsNullOrWhiteSpace( reglas.Etiqueta )
              ? await CodigosConEtiquetaAsync( db, reglas.Etiqueta, ct )
              : (IEnumerable<string>) await db.Articulos.AsNoTracking( ).Where( a => a.Vtaweb == true ).Select( a => a.Codigo.Trim( ) ).ToListAsync( ct ),
          StringComparer.OrdinalIgnoreCase );

  /// <summary>
  /// Los códigos cuyos atributos llevan <c>etiqueta</c> (<see cref="AtributoEtiquetas"/>).
  /// </summary>
  public static async Task<HashSet<string>> CodigosConEtiquetaAsync(
      SabioDbContext.SabioDbContext db, string etiqueta, CancellationToken ct = default )
  {
    var valores = await ValoresConEtiquetaAsync( db, etiqueta, ct );
    var codigos = await db.Atributos_Articulos.AsNoTracking( )
        .Where( aa => aa.Valor != null && valores.Contains( aa.Valor ) )
        .Select( aa => aa.Codart )
        .Distinct( )
        .ToListAsync( ct );
    // The returned codes are trimmed and the set ignores case, matching how CodigosDeLaTiendaAsync
    // compares them.
    return codigos.Select( c => c.Trim( ) ).ToHashSet( StringComparer.OrdinalIgnoreCase );
  }

  /// <summary>
  /// Los valores distintos de los atributos de texto o combo de los artículos que
  /// llevan <c>etiqueta</c>.
  /// </summary>
  public static async Task<List<string>> ValoresConEtiquetaAsync(
      SabioDbContext.SabioDbContext db, string etiqueta, CancellationToken ct )
  {
    var valores = await db.Atributos_Articulos.AsNoTracking( )
        .Where( aa => aa.Valor != null && aa.Valor != ""
                      && db.Atributos.Any( a => a.Numero == aa.Atributo
                                                && ( a.Tipoctrl == TipoTexto || a.Tipoctrl == TipoCombo ) ) )
        .Select( aa => aa.Valor! )
        .Distinct( )
        .ToListAsync( ct );
    // The tag match runs in memory, over the distinct text or combo values already read.
    return valores.Where( v => AtributoEtiquetas.Tiene( v, etiqueta ) ).ToList( );
  }

  /// <summary>
  /// Las etiquetas que ya se usaron en el ERP —las opciones y los valores de los
  /// atributos «Texto simple» y «Combo o lista» de los artículos— con la cantidad de
  /// artículos que lleva cada una, ordenadas por uso.
  /// </summary>
  public static async Task<List<TiendanubeOpcionDTO>> EtiquetasAsync( SabioDbContext.SabioDbContext db, CancellationToken ct = default )
  {
    var opciones = await db.Atributos_Opciones.AsNoTracking( )
        .Join( db.Atributos.AsNoTracking( ), o => o.Atributo, a => a.Numero,
            ( o, a ) => new { o.Atributo, Nombre = a.Nombre, a.Tipoctrl, o.Valor } )
        .Where( x => ( x.Tipoctrl == TipoTexto || x.Tipoctrl == TipoCombo )
                     && x.Valor != null && x.Valor != "" )
        .Select( x => new { x.Atributo, x.Nombre, x.Tipoctrl, x.Valor } )
        .ToListAsync( ct );
    // With no options there is nothing to count, so the assignment query is skipped.
    if ( opciones.Count == 0 )
      return new List<TiendanubeOpcionDTO>( );

    var atributos = opciones
        .GroupBy( o => o.Atributo )
        .ToDictionary(
            g => g.Key,
            g => ( Nombre: string.IsNullOrWhiteSpace( g.First( ).Nombre ) ? $"Atributo {g.Key}" : g.First( ).Nombre.Trim( ),
                   Combo: g.First( ).Tipoctrl == TipoCombo ) );
    var numeros = atributos.Keys.ToList( );

    var asignaciones = await db.Atributos_Articulos.AsNoTracking( )
        .Where( aa => numeros.Contains( aa.Atributo ) && aa.Valor != null && aa.Valor != "" )
        .GroupBy( aa => new { aa.Atributo, aa.Valor } )
        .Select( g => new { g.Key.Atributo, g.Key.Valor, Articulos = g.Count( ) } )
        .ToListAsync( ct );

    // La mayúscula no crea otra etiqueta: la primera que aparece es la que representa
    // el grupo, y el contador suma los de cada variante.
    var etiquetas = new Dictionary<string, ( string Texto, string Atributo, int Articulos )>( );
    // Every option enters with 0 articles, so a tag nobody uses yet still appears in the list.
    foreach ( var o in opciones )
      etiquetas.TryAdd( AtributoEtiquetas.Normalizar( o.Valor ),
          ( o.Valor.Trim( ), atributos[ o.Atributo ].Nombre, 0 ) );
    foreach ( var a in asignaciones )
    {
      var ( nombre, combo ) = atributos[ a.Atributo ];
      // A text value may hold several tags and is split. A combo row holds exactly one option and
      // is kept whole, only trimmed.
      var valores = !combo ? AtributoEtiquetas.Separar( a.Valor ) : new List<string> { a.Valor.Trim( ) };
      foreach ( var valor in valores )
      {
        var clave = AtributoEtiquetas.Normalizar( valor );
        // Keys are normalized, so variants that differ only in case add to one count. For example,
        // "Web" on 3 articles and "WEB" on 2 become one entry with 5. The text kept is the first
        // one seen, and options are seen before assignments.
        etiquetas[ clave ] = etiquetas.TryGetValue( clave, out var e )
            ? ( e.Texto, e.Atributo, e.Articulos + a.Articulos )
            : ( valor, nombre, a.Articulos );
      }
    }
    // Only the 300 most used tags are returned. Ties are ordered alphabetically, ignoring case.
    return etiquetas.Values
          .OrderByDescending( e => e.Articulos )
          .ThenBy( e => e.Texto, StringComparer.OrdinalIgnoreCase )
          .Take( 300 )
          .Select( e => new TiendanubeOpcionDTO
          {
            Clave = e.Texto,
            Texto = e.Texto,
            Detalle = e.Atributo + " · "
                      + ( e.Articulos == 0 ? "ningún artículo todavía"
                          : e.Articulos == 1 ? "1 artículo" : $"{e.Articulos:#,0} artículos" ),
          } )
          .ToList( );
  }

  /// <summary>
  /// La etiqueta <c>nombre</c> para el ERP. Devuelve cuál es y si hubo que crearla:
  /// cada etiqueta nueva entra como una opción del atributo <see cref="AtributoDeEtiquetas"/>,
  /// que se crea si todavía no existe.
  /// </summary>
  public static async Task<( string Clave, bool Nueva )> CrearEtiquetaAsync(
      SabioDbContext.SabioDbContext db, string nombre, CancellationToken ct = default )
  {
    var buscada = AtributoEtiquetas.Normalizar( nombre );
    // The lookup compares normalized text, so asking for "tiendanube" returns the stored spelling
    // and creates nothing new.
    var existente = ( await EtiquetasAsync( db, ct ) )
        .FirstOrDefault( e => AtributoEtiquetas.Normalizar( e.Clave ) == buscada );
    if ( existente != null )
      return ( existente.Clave, false );
    // Tags beyond the 300 most used are looked up among the options of text or combo attributes.
    var opcionExistente = ( await db.Atributos_Opciones.AsNoTracking( )
            .Join( db.Atributos.AsNoTracking( ), o => o.Atributo, a => a.Numero,
                ( o, a ) => new { o.Valor, a.Tipoctrl } )
            .Where( o => ( o.Tipoctrl == TipoTexto || o.Tipoctrl == TipoCombo )
                         && o.Valor != null && o.Valor != "" )
            .Select( o => o.Valor )
            .ToListAsync( ct ) )
        .FirstOrDefault( v => AtributoEtiquetas.Normalizar( v ) == buscada );
    if ( opcionExistente != null )
      return ( opcionExistente.Trim( ), false );

    // Atributo, tipo y opción van juntos: si algo falla a la mitad, no queda nada.
    await db.Database.CreateExecutionStrategy( ).ExecuteAsync( async ( ) =>
    {
      // Si un intento anterior falló, sus entidades nuevas siguen en el tracker.
      db.ChangeTracker.Clear( );
      await using var tx = await db.Database.BeginTransactionAsync( ct );
      var atributos = await db.Atributos
          .Where( a => a.Tipoctrl == TipoTexto )
          .ToListAsync( ct );
      // Only «Texto simple» attributes are considered, and names are compared normalized. An
      // attribute with the same name but another type does not stop a new one from being created.
      var atributo = atributos.FirstOrDefault( a =>
          AtributoEtiquetas.Normalizar( a.Nombre ) == AtributoEtiquetas.Normalizar( AtributoDeEtiquetas ) );
      if ( atributo == null )
      {
        // The type row is added first when it is missing, so the new attribute's Tipoctrl points
        // to an existing type.
        if ( !await db.Atributos_Tipos.AsNoTracking( ).AnyAsync( t => t.Numero == TipoTexto, ct ) )
          db.Atributos_Tipos.Add( new Atributos_TiposModel { Numero = TipoTexto, Nombre = "Texto Simple" } );

        atributo = new AtributosModel
        {
          Numero = ( await db.Atributos.MaxAsync( a => (int?) a.Numero, ct ) ?? 0 ) + 1,
          Nombre = AtributoDeEtiquetas,
          Tipoctrl = TipoTexto,
          Valdef = null,
          Articu = true,
        };
        db.Atributos.Add( atributo );
        await db.SaveChangesAsync( ct );
      }

      db.Atributos_Opciones.Add( new Atributos_OpcionesModel
      {
        Numero = ( await db.Atributos_Opciones.MaxAsync( o => (int?) o.Numero, ct ) ?? 0 ) + 1,
        Atributo = atributo.Numero,
        Valor = nombre,
      } );
      await db.SaveChangesAsync( ct );
      await tx.CommitAsync( ct );
    } );
    // A newly created tag is returned exactly as it was passed in, without trimming.
    return ( nombre, true );
  }

  /// <summary>
  /// Un atributo «Texto simple» sin opciones llamado <c>nombre</c>: el que ya hay, o
  /// uno nuevo. Si ya hay un atributo con ese nombre que tiene opciones o no es de
  /// texto, devuelve el error.
  /// </summary>
  public static async Task<( int Numero, string Nombre, bool Nuevo, string? Error )> CrearAtributoDeTextoAsync(
      SabioDbContext.SabioDbContext db, string nombre, CancellationToken ct = default )
  {
    var buscado = AtributoEtiquetas.Normalizar( nombre );
    var endb = ( await db.Atributos.AsNoTracking( )
            .Select( a => new { a.Numero, a.Nombre, a.Tipoctrl } )
            .ToListAsync( ct ) )
        .Where( a => AtributoEtiquetas.Normalizar( a.Nombre ) == buscado )
        .ToList( );
    if ( endb.Count > 0 )
    {
      var conOpciones = ( await db.Atributos_Opciones.AsNoTracking( )
              .Select( o => o.Atributo )
              .Distinct( )
              .ToListAsync( ct ) )
          .ToHashSet( );
      // Only a text attribute with no options can be reused. Any other match with the same name
      // produces the error instead.
      var hay = endb.FirstOrDefault( a => a.Tipoctrl == TipoTexto
                                          && !conOpciones.Contains( a.Numero ) );
      return hay != null ? ( hay.Numero, hay.Nombre.Trim(), false, null )
          : ( 0, nombre, false, $"Ya hay un atributo «{endb[ 0 ].Nombre?.Trim( )}» de otro tipo (con opciones o que no es de texto): poné otro nombre." );
    }

    // El número se calcula adentro de la estrategia: si un intento falló a la mitad, el
    // siguiente lo vuelve a calcular.
    var numero = 0;
    await db.Database.CreateExecutionStrategy( ).ExecuteAsync( async ( ) =>
    {
      // Si un intento anterior falló, sus entidades nuevas siguen en el tracker.
      db.ChangeTracker.Clear( );
      await using var tx = await db.Database.BeginTransactionAsync( ct );
      if ( !await db.Atributos_Tipos.AsNoTracking( ).AnyAsync( t => t.Numero == TipoTexto, ct ) )
        db.Atributos_Tipos.Add( new Atributos_TiposModel { Numero = TipoTexto, Nombre = "Texto Simple" } );

      // The number is computed again on each attempt, so a retry does not reuse a number read
      // before the failure.
      numero = ( await db.Atributos.MaxAsync( a => (int?) a.Numero, ct ) ?? 0 ) + 1;
      db.Atributos.Add( new AtributosModel
      {
        Numero = numero,
        Nombre = nombre,
        Tipoctrl = TipoTexto,
        Valdef = null,
        Articu = true,
      } );
      await db.SaveChangesAsync( ct );
      await tx.CommitAsync( ct );
    } );
    return ( numero, nombre, true, null );
  }

  /// <summary>
  /// Los artículos a la venta (perfiles <see cref="PerfilesDeVenta"/>) con su rubro,
  /// subrubro y marca.
  /// </summary>
  public static async Task<List<TiendanubeArticuloVenta>> ArticulosDeVentaAsync(
      SabioDbContext.SabioDbContext db, CancellationToken ct = default )
  {
    // The category, subcategory and brand are outer joins. An article whose code has no match
    // still appears, with a null name. The subcategory matches on category and code together.
    var articulos = await (
        from a in db.Articulos.AsNoTracking( )
        where PerfilesDeVenta.Contains( a.Perfil )
        from s in db.Subrubros_Art.AsNoTracking( ).Where( s => s.Numero == a.Subrub ).DefaultIfEmpty( )
        from r in db.Rubros_Art.AsNoTracking( ).Where( r => r.Numero == s.Rubro ).DefaultIfEmpty( )
        from o in db.Modelo.AsNoTracking( ).Where( o => o.Numero == a.Modelo ).DefaultIfEmpty( )
        from m in db.Marca.AsNoTracking( ).Where( m => m.Numero == o.Marca ).DefaultIfEmpty( )
        select new
        {
          Codart = a.Codigo,
          a.Descri,
          a.Codabr,
          Rubro = s != null ? s.Rubro : (short) 0,
          Nomrub = r.Nombre,
          a.Subrub,
          Nomsub = s.Nombre,
          Marca = m != null ? m.Numero : 0,
          Nommar = m.Nombre,
        } )
        .ToListAsync( ct );

    return articulos
          .Select( a => new TiendanubeArticuloVenta(
              a.Codart.Trim( ),
              Limpio( a.Descri ) is { Length: > 0 } desc ? desc : a.Codart.Trim( ),
              Limpio( a.Codabr ),
              a.Rubro,
              Limpio( a.Nomrub ),
              a.Subrub,
              Limpio( a.Nomsub ),
              a.Marca,
              Limpio( a.Nommar ) ) )
          .OrderBy( a => a.Codigo )
          .ToList( );
  }

  /// <summary>
  /// Pone o saca <c>etiqueta</c> de los atributos de los artículos de <c>codigos</c>.
  /// <c>poner = false</c> es quitar. Devuelve cuántos artículos cambiaron.
  /// </summary>
  public static async Task<( int Cambiados, string? Error )> PonerEtiquetaAsync(
      SabioDbContext.SabioDbContext db, string etiqueta, IReadOnlyCollection<string> codigos, bool poner, CancellationToken ct = default )
  {
    var buscada = AtributoEtiquetas.Normalizar( etiqueta );
    var opcion = ( await db.Atributos_Opciones.AsNoTracking( )
            .Join( db.Atributos.AsNoTracking( ), o => o.Atributo, a => a.Numero,
                ( o, a ) => new { o.Numero, o.Atributo, o.Valor, a.Tipoctrl } )
            .Where( o => ( o.Tipoctrl == TipoTexto || o.Tipoctrl == TipoCombo )
                         && o.Valor != null && o.Valor != "" )
            .ToListAsync( ct ) )
        .FirstOrDefault( o => AtributoEtiquetas.Normalizar( o.Valor ) == buscada );
    // Only a tag that exists as an option of a text or combo attribute can be put or removed.
    // Anything else returns this error and changes nothing.
    if ( opcion == null )
      return ( 0, $"La etiqueta «{etiqueta}» ya no está entre los atributos de los artículos: elegí otra en Ajustes › Catálogo." );
    var combo = opcion.Tipoctrl == TipoCombo;

    var cambiados = 0;
    await db.Database.CreateExecutionStrategy( ).ExecuteAsync( async ( ) =>
    {
      // Each retry of the strategy starts from zero and with an empty tracker. Otherwise a failed
      // attempt would leave its counts and its added or removed rows behind, and they would be
      // counted or saved twice.
      cambiados = 0;
      db.ChangeTracker.Clear( );
      await using var tx = await db.Database.BeginTransactionAsync( ct );
      // Batches of 200 codes keep the Contains list sent to the database bounded. For example, 450
      // codes make three queries: 200, 200 and 50.
      foreach ( var lote in codigos.Chunk( 200 ) )
      {
        var filas = ( await db.Atributos_Articulos
                .Where( aa => aa.Atributo == opcion.Atributo && lote.Contains( aa.Codart ) )
                .ToListAsync( ct ) )
            .ToLookup( aa => aa.Codart.Trim( ), StringComparer.OrdinalIgnoreCase );
        foreach ( var codigo in lote )
        {
          var propias = filas[ codigo.Trim( ) ].ToList( );
          if ( combo )
          {
            // Cada opción tildada de un combo es una fila aparte.
            var conEtiqueta = propias
                .Where( aa => AtributoEtiquetas.Normalizar( aa.Valor ) == buscada )
                .ToList( );
            if ( poner && conEtiqueta.Count == 0 )
            {
              db.Atributos_Articulos.Add( new Atributos_ArticulosModel
              {
                Atributo = opcion.Atributo,
                Codart = codigo,
                Valor = opcion.Valor,
              } );
              cambiados++;
            }
            else if ( !poner && conEtiqueta.Count > 0 )
            {
              // Every row for this combo option is removed, and the article counts as a single
              // change.
              db.Atributos_Articulos.RemoveRange( conEtiqueta );
              cambiados++;
            }
          }
          else
          {
            // Un atributo de texto guarda todas sus etiquetas en un solo valor.
            var fila = propias.FirstOrDefault( );
            // A text attribute uses only the article's first row. All its tags live in that one
            // value, which Separar splits into a list.
            var valores = fila == null ? new List<string>( ) : AtributoEtiquetas.Separar( fila.Valor ?? "" );
            var resto = valores.Where( e => AtributoEtiquetas.Normalizar( e ) != buscada ).ToList( );
            // Skip when there is nothing to do. When putting, skip if the tag is already there
            // (something was filtered out). When removing, skip if it was never there. Either way
            // the article is not counted as changed.
            if ( ( resto.Count < valores.Count ) == poner )
              continue;
            if ( poner )
              resto.Add( etiqueta );

            if ( fila == null )
              db.Atributos_Articulos.Add( new Atributos_ArticulosModel
              {
                Atributo = opcion.Atributo,
                Codart = codigo,
                Valor = etiqueta,
              } );
            else if ( resto.Count == 0 )
              db.Atributos_Articulos.Remove( fila );
            else
              fila.Valor = AtributoEtiquetas.Unir( resto );
            cambiados++;
          }
        }
      }
      // Saving happens once, after every batch, so all batches are committed by the same
      // transaction or none are.
      await db.SaveChangesAsync( ct );
      await tx.CommitAsync( ct );
    } );
    return ( cambiados, null );
  }

  /// <summary>
  /// Lo que el ERP dice de esos códigos (sin distinguir mayúsculas ni los espacios de relleno): descripción,
  /// observaciones, marca, rubro, subrubro, código de barras y cuántas fotos tiene. Por código recortado.
  /// </summary>
  public static async Task<Dictionary<string, TiendanubeArticuloErp>> ArticulosAsync(
      SabioDbContext.SabioDbContext db, IEnumerable<string> codigos, CancellationToken ct = default )
  {
    var claves = codigos.Select( c => c.Trim( ).ToUpper( ) ).Distinct( ).ToList( );
    var articulos = await (
        from a in db.Articulos.AsNoTracking( )
        where claves.Contains( a.Codigo.Trim( ).ToUpper( ) )
        from s in db.Subrubros_Art.AsNoTracking( ).Where( s => s.Numero == a.Subrub ).DefaultIfEmpty( )
        from r in db.Rubros_Art.AsNoTracking( ).Where( r => r.Numero == s.Rubro ).DefaultIfEmpty( )
        from o in db.Modelo.AsNoTracking( ).Where( o => o.Numero == a.Modelo ).DefaultIfEmpty( )
        from m in db.Marca.AsNoTracking( ).Where( m => m.Numero == o.Marca ).DefaultIfEmpty( )
        select new
        {
          a.Codigo, a.Descri, a.Observ, a.Codbar,
          Nomrub = r.Nombre, Nomsub = s.Nombre, Nommar = m.Nombre,
          Fotos = db.Img_Art.Count( ia => ia.Codart == a.Codigo ),
        } )
        .ToListAsync( ct );
    return articulos
          .Select( a => new TiendanubeArticuloErp( a.Codigo.Trim( ), Limpio( a.Descri ) ?? a.Codigo.Trim( ), Limpio( a.Observ ),
              Limpio( a.Nommar ), Limpio( a.Nomrub ), Limpio( a.Nomsub ), Limpio( a.Codbar ), a.Fotos ) )
          .DistinctBy( a => a.Codigo, StringComparer.OrdinalIgnoreCase )
          .ToDictionary( a => a.Codigo, StringComparer.OrdinalIgnoreCase );
  }
}
