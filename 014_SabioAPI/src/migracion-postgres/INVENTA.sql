-- INVENTA y SUBRUBROS: lo que lee la búsqueda del ABM de artículos (ArticulosAbmService.BuscarArticulosAsync).
-- INVENTA es el lugar de cada artículo en su depósito: su ubicación (ARTICULOS.UBICAC en UBICACIONES_ART, con su
-- depósito y nombre). SUBRUBROS son los subrubros de artículos (SUBRUBROS_ART) con su rubro. La búsqueda nombra
-- además columnas de ARTICULOS que la tabla no tiene: DESC es la descripción (DESCRI); MARCA, CANTBULT y ESBULTO
-- quedan sin valor.
CREATE OR REPLACE VIEW inventa AS
SELECT a.codigo AS codart, u.deposi AS deposito, u.nombre AS lugar
FROM articulos a
JOIN ubicaciones_art u ON u.numero = a.ubicac;
CREATE OR REPLACE VIEW subrubros AS
SELECT s.numero, s.nombre, s.rubro
FROM subrubros_art s;
ALTER TABLE articulos ADD COLUMN IF NOT EXISTS "desc" varchar(250) GENERATED ALWAYS AS (descri) STORED;
ALTER TABLE articulos ADD COLUMN IF NOT EXISTS marca integer;
ALTER TABLE articulos ADD COLUMN IF NOT EXISTS cantbult numeric(19,4);
ALTER TABLE articulos ADD COLUMN IF NOT EXISTS esbulto smallint;
