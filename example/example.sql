-- The example's own table and functions; safe to run twice.
CREATE TABLE IF NOT EXISTS book (id serial PRIMARY KEY, title text NOT NULL, pages int NOT NULL);

CREATE OR REPLACE FUNCTION pbook_s(id int) RETURNS SETOF book LANGUAGE sql AS $$
    SELECT * FROM book b WHERE b.id = $1 $$;

CREATE OR REPLACE FUNCTION pbook_save(id int DEFAULT NULL, title text DEFAULT NULL, pages int DEFAULT NULL) RETURNS SETOF book LANGUAGE sql AS $$
    INSERT INTO book AS b (id, title, pages) VALUES (COALESCE($1, nextval('book_id_seq')), $2, $3)
    ON CONFLICT (id) DO UPDATE SET title = EXCLUDED.title, pages = EXCLUDED.pages
    RETURNING b.* $$;

CREATE TABLE IF NOT EXISTS genre (id int PRIMARY KEY, code text NOT NULL, name text NOT NULL);
