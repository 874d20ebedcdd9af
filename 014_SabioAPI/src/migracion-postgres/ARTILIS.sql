-- ARTILIS: los precios de un artículo por lista como los lee la ficha del ABM, sobre lo que graba el ABM
-- (PRECIOS_X_LISTAPRE): TIPO es la lista, PRELIS su precio, VIGENCIA la fecha desde la que rige y COSREP el costo
-- del artículo (ARTICULOS). NUMERO numera las filas del artículo por lista y vigencia. La tabla que la precedía
-- se quita.
DO $$ BEGIN IF to_regclass('artilis') IS NOT NULL AND (SELECT relkind FROM pg_class WHERE oid = to_regclass('artilis')) = 'r' THEN DROP TABLE artilis; END IF; END $$;
CREATE OR REPLACE VIEW artilis AS
SELECT p.codart, ROW_NUMBER() OVER (PARTITION BY p.codart ORDER BY p.lista, p.fecvig)::integer AS numero,
       p.lista::integer AS tipo, p.struti::varchar(30) AS struti, p.strbon::varchar(30) AS strbon, p.bonifi,
       a.cosrep, p.poruti, p.precio AS prelis, to_char(p.fecvig, 'DD/MM/YYYY')::varchar(30) AS vigencia
FROM precios_x_listapre p
JOIN articulos a ON a.codigo = p.codart;
