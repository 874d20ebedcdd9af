-- FACTURACION: los comprobantes contables (MOVCONTABLES) de cuentas de clientes (COMPROBANTES.TIPCUE 1) para las
-- estadísticas de ventas: EMITIDO 'T' si no está anulado; TIPOCOM es la clase del comprobante (COMPROBANTES.TIPO,
-- un número de TIPOCOM); el vendedor es el de la cuenta (CUENTAS); el total, el del comprobante.
CREATE OR REPLACE VIEW facturacion AS
SELECT (CASE WHEN m.fecanu IS NULL THEN 'T' ELSE 'F' END)::char(1) AS emitido, k.tipo AS tipocom, m.fecha,
       m.ctacte, c.vended::integer AS vendedor, m.total
FROM movcontables m
JOIN comprobantes k ON k.codigo = m.compro
LEFT JOIN cuentas c ON c.numint = m.ctacte
WHERE k.tipcue = 1;
