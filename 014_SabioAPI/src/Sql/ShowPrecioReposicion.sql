-- Muestra el precio de reposición en el detalle de comprobantes: parámetro PRECIOREPO (BOOLE1) de la empresa.
SELECT COALESCE((SELECT p."BOOLE1" FROM "PARAMETROS" p WHERE p."CODIGO" = 'PRECIOREPO' LIMIT 1), FALSE) AS "Value"
