-- conta.tr_comprobante_saldo: lo aplicado a cada comprobante (ASIENT, el DESTIN de DETAPLICACIONES) por los
-- comprobantes de cada código (CODIGO, el de MOVCONTABLES del ORIGEN), como lo lee CobrosPagosService.
CREATE SCHEMA IF NOT EXISTS conta;
CREATE OR REPLACE VIEW conta.tr_comprobante_saldo AS
SELECT a.destin AS asient, TRIM(o.compro) AS codigo, SUM(a.monto) AS aplicado
FROM detaplicaciones a
JOIN movcontables o ON o.asient = a.origen
GROUP BY a.destin, TRIM(o.compro);
