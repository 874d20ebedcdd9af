-- V_CATALOGO: el catálogo de artículos (ARTICULOS), con los nombres de su subrubro y rubro (SUBRUBROS_ART,
-- RUBROS_ART), modelo y marca (MODELO, MARCA) y tipo de producto (TIPO_PRODUCTO), una fila por artículo (como
-- la leen el catálogo y su paginado) y el stock que suman sus depósitos (STOCK). Sus códigos de barras (MODELOBARRAS)
-- habilitados (HABILITADO 'S') van juntos, separados por espacio: BARRAS ('' sin ninguno, como la búsqueda por código
-- lo pasa a Contains) y BARRASGTIN todos, TIPOBARRA el menor tipo (0 si tiene barras estándar), BARRASPROPIETARIO el
-- código propio del artículo, el de barras de su ficha (CODBAR) y sus barras; la búsqueda por código
-- (BuscarArticuloCatalogoPorCodigoAsync) los mira con Contains. ESTADO 'TRUE': ARTICULOS no guarda artículos
-- deshabilitados. Lo que ninguna de esas tablas guarda queda en NULL.
-- ESPACK es smallint, como el modelo guarda los booleanos; una versión anterior lo tenía boolean.
DROP VIEW IF EXISTS v_catalogo CASCADE;
CREATE OR REPLACE VIEW v_catalogo AS
SELECT a.codigo AS codart, a.descri, COALESCE(a.ubicac, 0) AS ubicac, a.codbar, a.codabr, a.observ, a.esliqui,
       a.nivel_destacado, COALESCE(a.perfil, 0)::smallint AS perfil, a.muelis, a.vtaweb, a.sindto, a.cosrep, a.bonifi,
       a.strbon, a.poruti, a.struti, a.iva, a.impint, a.prelis, COALESCE(a.moneda, 0)::smallint AS moneda,
       COALESCE(s.rubro, 0)::smallint AS rubro, r.nombre AS nomrub, COALESCE(a.subrub, 0)::smallint AS subrub,
       s.nombre AS nomsub, COALESCE(mo.marca, 0) AS marca, ma.nombre AS nommar, COALESCE(a.modelo, 0) AS modelo,
       mo.nombre AS nommod, COALESCE(a.tippro, 0)::smallint AS tippro, t.nombre AS nomtip, NULL::integer AS numimg,
       NULL::bigint AS numimg_size, a.univta, b.tipo::integer AS tipobarra, b.gtin AS barrasgtin, COALESCE(b.barras, '') AS barras,
       concat_ws(' ', a.codigo, a.codbar, b.barras)::varchar AS barraspropietario, NULL::varchar AS cod1, NULL::varchar AS cod2,
       NULL::varchar AS referencia, NULL::varchar AS codartomas, NULL::smallint AS espack, 'TRUE'::varchar AS estado, NULL::varchar AS sfotoart,
       NULL::varchar AS deslar, NULL::varchar AS provpart,
       (SELECT SUM(st.cant) FROM stock st WHERE st.codart = a.codigo) AS stkcalc, NULL::numeric AS stock_p,
       NULL::smallint AS facsinst, NULL::smallint AS merctrans
FROM articulos a
LEFT JOIN subrubros_art s ON s.numero = a.subrub
LEFT JOIN rubros_art r ON r.numero = s.rubro
LEFT JOIN modelo mo ON mo.numero = a.modelo
LEFT JOIN marca ma ON ma.numero = mo.marca
LEFT JOIN tipo_producto t ON t.numero = a.tippro
LEFT JOIN (SELECT codart, MIN(tipo) AS tipo, string_agg(gtin, ' ' ORDER BY id) AS gtin,
                  string_agg(barras, ' ' ORDER BY id) AS barras
           FROM modelobarras WHERE habilitado = 'S' GROUP BY codart) b ON b.codart = a.codigo;
