-- V_SALIDA_REPARTO: lo que sale en cada reparto (V_REPARTOS) por pedido y remito: el pedido (NUMERO), el número de
-- la cuenta del pedido (CUENTAS.NUMERO, el IDCLIENTE de V_CLIENTES_REPARTO), los bultos distintos, el remito
-- (COMPROBANTE, su número y la letra con que termina), el número del reparto y el nombre de su chofer.
CREATE OR REPLACE VIEW v_salida_reparto AS
SELECT r.idpedido AS numero, COALESCE(c.numero, 0) AS idcliente, COUNT(DISTINCT r.bulto) AS bultos, r.idremito AS comprobante,
       r.numero::varchar AS id_repart, r.nombre_chofer AS repartidor, r.nrocom_remito AS nrocomprobante,
       RIGHT(TRIM(r.nrocom_remito), 1) AS letra
FROM v_repartos r
JOIN cuentas c ON c.numint = r.ctacte
WHERE r.idremito IS NOT NULL
GROUP BY r.idpedido, COALESCE(c.numero, 0), r.idremito, r.numero, r.nombre_chofer, r.nrocom_remito;
