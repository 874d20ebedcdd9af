-- Monto del renglón en la divisa del comprobante: @monto dividido por la última cotización de la moneda de código @divisa.
SELECT COALESCE(@monto / NULLIF((SELECT t."VALOR" FROM "TIPOMONEDAS" t INNER JOIN "MONEDAS" m ON m."NUMERO" = t."NUMMON"
    WHERE m."CODIGO" = @divisa ORDER BY t."NUMERO" DESC LIMIT 1), 0), 0) AS "Value"
