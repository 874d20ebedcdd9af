-- ARTIPR: los proveedores de cada artículo como los lee la ficha del ABM, sobre lo que graba el ABM
-- (ARTICULOS_X_PROVEEDOR): proveedor (CODPRO) con su nombre (CUENTAS) y precio de compra. NUMERO numera las
-- filas del artículo por proveedor y proceso. La tabla que la precedía se quita.
DO $$ BEGIN IF to_regclass('artipr') IS NOT NULL AND (SELECT relkind FROM pg_class WHERE oid = to_regclass('artipr')) = 'r' THEN DROP TABLE artipr; END IF; END $$;
CREATE OR REPLACE VIEW artipr AS
SELECT p.articu AS codart, ROW_NUMBER() OVER (PARTITION BY p.articu ORDER BY p.provee, p.proces)::integer AS numero,
       NULL::smallint AS monprov, p.provee AS codpro, ''::varchar(30) AS codigo, c.nombre::varchar(60) AS nompro,
       NULL::numeric AS porc1, NULL::numeric AS porc2, NULL::numeric AS porc3, NULL::numeric AS porc4,
       NULL::numeric AS porc5, NULL::numeric AS porc6, p.precio, NULL::varchar(250) AS coment,
       NULL::integer AS pprecio, NULL::integer AS classif
FROM articulos_x_proveedor p
LEFT JOIN cuentas c ON c.numint = p.provee;
