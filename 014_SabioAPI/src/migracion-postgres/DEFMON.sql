-- DEFMON: la moneda de referencia de los proveedores que lee la ficha del ABM de artículos (un proveedor en otra
-- moneda es local): la divisa de MONEDAS (ESDIVISA), la de menor número si hay varias.
CREATE OR REPLACE VIEW defmon AS
SELECT m.numero AS porcen
FROM monedas m
WHERE m.esdivisa <> 0
ORDER BY m.numero
LIMIT 1;
