-- Replacement for the Snowflake service: the schemas, catalog views and functions that a Snowflake
-- database has and PostgreSQL lacks. Run at a login when the database holds another version.
CREATE SCHEMA IF NOT EXISTS "INFORMATION_SCHEMA";

-- Snowflake's text of a column type, e.g. VARCHAR(20) or NUMBER(38,0).
CREATE OR REPLACE FUNCTION "INFORMATION_SCHEMA".sf_type(t oid, m int) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE format_type(t, NULL)
    WHEN 'character varying' THEN 'VARCHAR(' || CASE WHEN m > 0 THEN m - 4 ELSE 16777216 END || ')'
    WHEN 'text' THEN 'VARCHAR(16777216)'
    WHEN 'smallint' THEN 'NUMBER(38,0)' WHEN 'integer' THEN 'NUMBER(38,0)' WHEN 'bigint' THEN 'NUMBER(38,0)'
    WHEN 'numeric' THEN CASE WHEN m > 0 THEN 'NUMBER(' || ((m - 4) >> 16) || ',' || ((m - 4) & 65535) || ')' ELSE 'NUMBER(38,0)' END
    WHEN 'double precision' THEN 'FLOAT' WHEN 'real' THEN 'FLOAT'
    WHEN 'time without time zone' THEN 'TIME(9)'
    WHEN 'timestamp without time zone' THEN 'TIMESTAMP_NTZ(9)'
    WHEN 'timestamp with time zone' THEN 'TIMESTAMP_TZ(9)'
    WHEN 'jsonb' THEN 'OBJECT' WHEN 'bytea' THEN 'BINARY'
    ELSE upper(format_type(t, NULL)) END
$$;

-- Snowflake's DATA_TYPE: TEXT for every character type, else the type without its length.
CREATE OR REPLACE FUNCTION "INFORMATION_SCHEMA".sf_data_type(t oid, m int) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE WHEN s LIKE 'VARCHAR%' THEN 'TEXT' ELSE split_part(s, '(', 1) END FROM (SELECT "INFORMATION_SCHEMA".sf_type(t, m) AS s) x
$$;

CREATE OR REPLACE VIEW "INFORMATION_SCHEMA".columns AS
SELECT c.table_catalog::text, c.table_schema::text, c.table_name::text, c.column_name::text, c.ordinal_position::int,
    regexp_replace(c.column_default, '::[a-z ]+$', '') AS column_default, c.is_nullable::text,
    "INFORMATION_SCHEMA".sf_data_type(a.atttypid, a.atttypmod) AS data_type,
    CASE WHEN c.data_type = 'text' THEN 16777216 ELSE c.character_maximum_length::int END AS character_maximum_length,
    CASE WHEN c.data_type IN ('smallint', 'integer', 'bigint') THEN 38 ELSE c.numeric_precision::int END AS numeric_precision,
    CASE WHEN c.numeric_precision IS NOT NULL THEN 10 END AS numeric_precision_radix,
    c.numeric_scale::int, c.datetime_precision::int, c.is_identity::text, c.identity_start::text, c.identity_increment::text
FROM information_schema.columns c
JOIN pg_attribute a ON a.attrelid = format('%I.%I', c.table_schema, c.table_name)::regclass AND a.attname = c.column_name
WHERE c.table_schema NOT IN ('pg_catalog', 'information_schema', 'INFORMATION_SCHEMA');

CREATE OR REPLACE VIEW "INFORMATION_SCHEMA".tables AS
SELECT table_catalog::text, table_schema::text, table_name::text, table_type::text
FROM information_schema.tables
WHERE table_schema NOT IN ('pg_catalog', 'information_schema', 'INFORMATION_SCHEMA');

CREATE OR REPLACE VIEW "INFORMATION_SCHEMA".views AS
SELECT current_database()::text AS table_catalog, n.nspname::text AS table_schema, c.relname::text AS table_name,
    format('CREATE VIEW %I.%I AS %s', n.nspname, c.relname, btrim(pg_get_viewdef(c.oid), E' \n;')) AS view_definition
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind = 'v' AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'INFORMATION_SCHEMA');

CREATE OR REPLACE VIEW "INFORMATION_SCHEMA".table_constraints AS
SELECT constraint_catalog::text, constraint_schema::text, constraint_name::text, table_schema::text, table_name::text, constraint_type::text
FROM information_schema.table_constraints
WHERE table_schema NOT IN ('pg_catalog', 'information_schema', 'INFORMATION_SCHEMA') AND constraint_type <> 'CHECK';

-- Procedures are kept as PostgreSQL functions.
CREATE OR REPLACE VIEW "INFORMATION_SCHEMA".procedures AS
SELECT current_database()::text AS procedure_catalog, n.nspname::text AS procedure_schema, p.proname::text AS procedure_name,
    '(' || coalesce((SELECT string_agg(upper(a.name) || ' ' || "INFORMATION_SCHEMA".sf_data_type(a.type, -1), ', ' ORDER BY a.i)
        FROM unnest(p.proargnames, p.proargtypes::oid[]) WITH ORDINALITY AS a(name, type, i)), '') || ')' AS argument_signature,
    "INFORMATION_SCHEMA".sf_data_type(p.prorettype, -1) AS data_type,
    upper(l.lanname::text) AS procedure_language, p.prosrc AS procedure_definition
FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace JOIN pg_language l ON l.oid = p.prolang
WHERE p.prokind = 'f' AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'INFORMATION_SCHEMA');

-- DESC TABLE.
CREATE OR REPLACE FUNCTION "INFORMATION_SCHEMA".desc_table(t regclass)
RETURNS TABLE (name text, type text, kind text, "null?" text, "default" text, "primary key" text, "unique key" text)
LANGUAGE sql STABLE AS $$
SELECT a.attname::text, "INFORMATION_SCHEMA".sf_type(a.atttypid, a.atttypmod), 'COLUMN',
    CASE WHEN a.attnotnull THEN 'N' ELSE 'Y' END, pg_get_expr(d.adbin, d.adrelid),
    CASE WHEN EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conrelid = t AND k.contype = 'p' AND a.attnum = ANY (k.conkey)) THEN 'Y' ELSE 'N' END,
    CASE WHEN EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conrelid = t AND k.contype = 'u' AND a.attnum = ANY (k.conkey)) THEN 'Y' ELSE 'N' END
FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
WHERE a.attrelid = t AND a.attnum > 0 AND NOT a.attisdropped
ORDER BY a.attnum
$$;

-- ALTER TABLE ... DROP UNIQUE (column) and DROP PRIMARY KEY.
CREATE OR REPLACE FUNCTION "INFORMATION_SCHEMA".drop_constraint(t regclass, kind "char", col text) RETURNS text LANGUAGE plpgsql AS $$
DECLARE constraint_name text;
BEGIN
    SELECT k.conname INTO STRICT constraint_name FROM pg_constraint k JOIN pg_attribute a ON a.attrelid = t AND a.attnum = ANY (k.conkey)
    WHERE k.conrelid = t AND k.contype = kind AND (col IS NULL OR a.attname = col) LIMIT 1;
    EXECUTE format('ALTER TABLE %s DROP CONSTRAINT %I', t, constraint_name);
    RETURN constraint_name;
END
$$;

-- Functions that the formula translator emits.
CREATE OR REPLACE FUNCTION public.year(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM $1)::int';
CREATE OR REPLACE FUNCTION public.quarter(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(quarter FROM $1)::int';
CREATE OR REPLACE FUNCTION public.month(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM $1)::int';
CREATE OR REPLACE FUNCTION public.day(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM $1)::int';
CREATE OR REPLACE FUNCTION public.listagg_add(text, text, text) RETURNS text LANGUAGE sql IMMUTABLE
AS 'SELECT CASE WHEN $2 IS NULL THEN $1 WHEN $1 IS NULL THEN $2 ELSE $1 || $3 || $2 END';
CREATE OR REPLACE AGGREGATE public.listagg(text, text) (SFUNC = public.listagg_add, STYPE = text);
-- Snowflake's CONCAT gives NULL when an argument is NULL (text arguments; others reach PostgreSQL's).
CREATE OR REPLACE FUNCTION public.concat(VARIADIC text[]) RETURNS text LANGUAGE sql IMMUTABLE
AS $$SELECT CASE WHEN array_position($1, NULL) IS NULL THEN array_to_string($1, '') END$$;
