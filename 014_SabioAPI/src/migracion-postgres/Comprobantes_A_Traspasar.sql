-- "Comprobantes_A_Traspasar": la cabecera de cada comprobante contable (MOVCONTABLES) con lo que de su tipo
-- (COMPROBANTES) lee CobrosPagosService: signo, tipo y comportamientos (COMPOR); la sucursal es su unidad de negocio.
CREATE OR REPLACE VIEW "Comprobantes_A_Traspasar" AS
SELECT m.asient, m.fecha, m.fecven, TRIM(m.compro) AS compro, m.unineg AS sucurs, k.signo::text AS signo,
       m.nrocom AS numcom, k.tipo AS tipcom, m.alicu1, m.neto1, m.tasa, m.alicu2, m.neto2, m.nograb, m.retiva,
       m.observ, m.moneda, m.nrodes, k.compor
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro;
