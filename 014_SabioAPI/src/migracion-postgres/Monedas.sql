-- "Monedas": las monedas (MONEDAS) con el nombre entre comillas con que las lee el SQL de CobrosPagosService.
CREATE OR REPLACE VIEW "Monedas" AS
SELECT * FROM monedas;
