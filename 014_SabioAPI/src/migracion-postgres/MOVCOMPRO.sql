-- MOVCOMPRO: el detalle de MOVCOMPROC, un renglón por renglón no contable (DETMOVNOCONART) que toma el de otro
-- comprobante (CTRCOM): CABID es el comprobante del renglón, NINT el del renglón que tomó, MONTO la cantidad tomada
-- y SALTO 1 (el que lo tomó le sigue). El renglón no guarda saldo: SALDO 0, y el historial toma MONTO.
CREATE OR REPLACE VIEW movcompro AS
SELECT d.numero AS cabid, o.numero AS nint, COALESCE(d.cantid, 0) AS monto, 0::numeric AS saldo, 1 AS salto
FROM detmovnoconart d
JOIN detmovnoconart o ON o.numint = d.ctrcom
WHERE o.numero <> d.numero;
