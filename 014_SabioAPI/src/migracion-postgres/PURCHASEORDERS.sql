-- PURCHASEORDERS: las cuentas (CUENTAS) que tienen órdenes de compra sin anular, los comprobantes no contables
-- (MOVNOCONTABLES) de código OCC, el que toma FacturacionQuincenaService cuando no se le da otro; una fila por cuenta.
CREATE OR REPLACE VIEW purchaseorders AS
SELECT DISTINCT m.ctacte AS cuenta, c.nombre
FROM movnocontables m
JOIN cuentas c ON c.numint = m.ctacte
WHERE m.compro = 'OCC' AND m.fecanu IS NULL;
