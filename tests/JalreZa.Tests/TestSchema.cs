/*
 * Creates the tests' database schema as one SQL script. It makes a customer table with functions
 * that read one row, list rows, save and delete, plus treenode and color tables with their own
 * functions. The customer table is dropped and recreated on every run, while treenode and color
 * are created only when missing, so their rows survive a rerun. Each function reads its arguments
 * by position ($1, $2 and so on).
 */
namespace JalreZa.Tests
{
    /// <summary>
    /// Tables and functions of the tests' own business classes.
    /// </summary>
    public static class TestSchema
    {
        /// <summary>
        /// Statements run in script order, so each table exists before the functions that select
        /// from it. pcustomer_save inserts a row, or overwrites every column when the id already
        /// exists, and returns the stored row; a null id takes the next serial value.
        /// pcustomer_list with a null name returns all rows, and otherwise does a prefix match, so
        /// 'Ad' finds 'Ada'. pcolor_s returns only rows whose iduser is null.
        /// </summary>
        public const string Sql = @"
DROP TABLE IF EXISTS customer CASCADE;
CREATE TABLE customer (
    id serial PRIMARY KEY, name text NOT NULL, email text, credit numeric, tags text, remark text);

CREATE OR REPLACE FUNCTION pcustomer_s(id int) RETURNS SETOF customer LANGUAGE sql AS $$
    SELECT * FROM customer c WHERE c.id = $1 $$;

CREATE OR REPLACE FUNCTION pcustomer_list(name text DEFAULT NULL) RETURNS SETOF customer LANGUAGE sql AS $$
    SELECT * FROM customer c WHERE $1 IS NULL OR c.name LIKE $1 || '%' ORDER BY c.id $$;

CREATE OR REPLACE FUNCTION pcustomer_save(id int DEFAULT NULL, name text DEFAULT NULL, email text DEFAULT NULL,
    credit numeric DEFAULT NULL, tags text DEFAULT NULL, remark text DEFAULT NULL) RETURNS SETOF customer LANGUAGE sql AS $$
    INSERT INTO customer AS c (id, name, email, credit, tags, remark)
    VALUES (COALESCE($1, nextval('customer_id_seq')), $2, $3, $4, $5, $6)
    ON CONFLICT (id) DO UPDATE SET name = EXCLUDED.name, email = EXCLUDED.email, credit = EXCLUDED.credit,
        tags = EXCLUDED.tags, remark = EXCLUDED.remark
    RETURNING c.* $$;

CREATE OR REPLACE FUNCTION pcustomer_d(id int) RETURNS void LANGUAGE sql AS $$
    DELETE FROM customer c WHERE c.id = $1 $$;

CREATE TABLE IF NOT EXISTS treenode (id int PRIMARY KEY, idparent int, code text NOT NULL, name text NOT NULL DEFAULT '');

CREATE OR REPLACE FUNCTION ptreenode_save(id int, idparent int, code text, name text) RETURNS void LANGUAGE sql AS $$
    INSERT INTO treenode AS t (id, idparent, code, name) VALUES ($1, $2, $3, $4)
    ON CONFLICT (id) DO UPDATE SET idparent = EXCLUDED.idparent, code = EXCLUDED.code, name = EXCLUDED.name $$;

CREATE OR REPLACE FUNCTION ptreenode_d(id int) RETURNS void LANGUAGE sql AS $$
    DELETE FROM treenode t WHERE t.id = $1 $$;

CREATE TABLE IF NOT EXISTS color (id int PRIMARY KEY, code text NOT NULL, name text NOT NULL, hex text, iduser int);

CREATE OR REPLACE FUNCTION pcolor_s() RETURNS SETOF color LANGUAGE sql AS $$
    SELECT * FROM color WHERE iduser IS NULL ORDER BY id $$;

CREATE OR REPLACE FUNCTION pcustomer_credit(idobject int) RETURNS TABLE (value text) LANGUAGE sql AS $$
    SELECT 'credit ' || c.credit FROM customer c WHERE c.id = $1 $$;
";
    }
}
