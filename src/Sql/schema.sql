-- Database objects the library calls by name, in PostgreSQL. Each procedure the library runs is a
-- function of the same name (unquoted, so names match in any case); its arguments are the entries
-- the library puts in the procedure's DataMap and its result columns are the DataMap outputs.
-- Safe to run twice. No users or registry rows: applications and tests insert their own.

-- Users and sign-in --------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS users (
    iduser      serial PRIMARY KEY,
    login       text UNIQUE,
    password    text,            -- hex SHA-256 of the password
    pin         text UNIQUE,
    ean         text UNIQUE,
    userfull    text NOT NULL DEFAULT ''
);

-- External identities (FACEBOOK, GOOGLE, MICROSOFT, TWITTER, APIKEY) of a user.
CREATE TABLE IF NOT EXISTS userident (
    iduser      int NOT NULL REFERENCES users,
    identtype   text NOT NULL,
    value       text NOT NULL,
    PRIMARY KEY (identtype, value)
);

-- Owner and branch a user may sign in to; isdefault marks the branch used when none is asked.
CREATE TABLE IF NOT EXISTS userlogin (
    iduser      int NOT NULL REFERENCES users,
    idowner     int NOT NULL,
    idbranch    int NOT NULL,
    isdefault   boolean NOT NULL DEFAULT false,
    PRIMARY KEY (iduser, idbranch)
);

CREATE TABLE IF NOT EXISTS sessions (
    idsession   serial PRIMARY KEY,
    iduser      int NOT NULL REFERENCES users,
    ip          text,
    hostname    text,
    systeminfo  text,
    created     timestamp NOT NULL DEFAULT now()
);

-- Roles of a user (contact) in a stock, branch or owner.
CREATE TABLE IF NOT EXISTS userrole (
    idcontact   int NOT NULL,
    idstock     int NOT NULL,
    code        text NOT NULL,
    PRIMARY KEY (idcontact, idstock, code)
);

CREATE OR REPLACE FUNCTION puserident_login(login text, password text) RETURNS TABLE (iduser int)
    LANGUAGE sql AS $$
    SELECT u.iduser FROM users u WHERE u.login = $1 AND u.password = encode(sha256(convert_to($2, 'UTF8')), 'hex')
$$;

CREATE OR REPLACE FUNCTION puserident_pin(pin text) RETURNS TABLE (iduser int)
    LANGUAGE sql AS $$
    SELECT u.iduser FROM users u WHERE u.pin = $1
$$;

CREATE OR REPLACE FUNCTION puserident_ean(ean text) RETURNS TABLE (iduser int)
    LANGUAGE sql AS $$
    SELECT u.iduser FROM users u WHERE u.ean = $1
$$;

CREATE OR REPLACE FUNCTION puserident(identtype text, value text) RETURNS TABLE (iduser int)
    LANGUAGE sql AS $$
    SELECT i.iduser FROM userident i WHERE i.identtype = $1 AND i.value = $2
$$;

CREATE OR REPLACE FUNCTION psession_i(iduser int, ip text, hostname text, systeminfo text) RETURNS TABLE (idsession int)
    LANGUAGE sql AS $$
    INSERT INTO sessions (iduser, ip, hostname, systeminfo) VALUES ($1, $2, $3, $4) RETURNING idsession
$$;

CREATE OR REPLACE VIEW userloginfull AS
    SELECT l.iduser, l.idowner, l.idbranch, l.isdefault, u.userfull
    FROM userlogin l JOIN users u ON u.iduser = l.iduser;

-- The asked branch, or the default one when none is asked.
CREATE OR REPLACE FUNCTION puserlogin_s(iduser int, idbranch int) RETURNS SETOF userloginfull
    LANGUAGE sql AS $$
    SELECT * FROM userloginfull l WHERE l.iduser = $1 AND (l.idbranch = $2 OR ($2 IS NULL AND l.isdefault))
$$;

CREATE OR REPLACE FUNCTION puserrole_s(idcontact int, idstock int) RETURNS TABLE (code text)
    LANGUAGE sql AS $$
    SELECT r.code FROM userrole r WHERE r.idcontact = $1 AND r.idstock = $2 ORDER BY r.code
$$;

-- Dial registry and the tables of its own dials -------------------------------------------

-- One row per dial: BOType names its class, LoadSQL its statement (Type 'PROC' for a procedure,
-- anything else for text with [@Name@] placeholders).
CREATE TABLE IF NOT EXISTS tooldial (
    id                          serial PRIMARY KEY,
    code                        text NOT NULL UNIQUE,
    name                        text NOT NULL DEFAULT '',
    icon                        text,
    type                        text NOT NULL DEFAULT 'SQL',
    botype                      text NOT NULL,
    loadsql                     text NOT NULL,
    valuemember                 text NOT NULL DEFAULT 'Code',
    displaymember               text NOT NULL DEFAULT 'Name',
    iconmember                  text,
    isserverstatic              boolean NOT NULL DEFAULT false,
    dataconnectionstringcode    text,
    preload                     boolean NOT NULL DEFAULT false,
    clientcache                 boolean NOT NULL DEFAULT false,
    timestamp                   timestamp NOT NULL DEFAULT now()
);

CREATE OR REPLACE FUNCTION ptooldial_s() RETURNS SETOF tooldial
    LANGUAGE sql AS $$
    SELECT * FROM tooldial ORDER BY code
$$;

-- Tools and each user's permission on them (ToolModule dial).
CREATE TABLE IF NOT EXISTS toolmodule (
    id              serial PRIMARY KEY,
    iduser          int NOT NULL,
    code            text NOT NULL,
    name            text NOT NULL DEFAULT '',
    icon            text,
    idtool          int,
    tip             text,
    class           text,
    toolperm        int NOT NULL DEFAULT 0,
    toolpermstock   int NOT NULL DEFAULT 0,
    baseclass       text,
    offline         int NOT NULL DEFAULT 0,
    UNIQUE (iduser, code)
);

-- Permission tree of objects (IDToolType 100), methods (101) and property accessors (102) per
-- user (ToolPermDial dial); toolpermstock says whether the user may.
CREATE TABLE IF NOT EXISTS toolpermdial (
    id              int NOT NULL,
    iduser          int NOT NULL,
    idparent        int,
    code            text NOT NULL,
    name            text NOT NULL DEFAULT '',
    icon            text,
    idtooltype      int NOT NULL,
    toolpermstock   boolean NOT NULL DEFAULT false,
    PRIMARY KEY (iduser, id)
);

CREATE TABLE IF NOT EXISTS languagex (
    id      int PRIMARY KEY,
    code    text NOT NULL,
    name    text NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS countryx (
    id      int PRIMARY KEY,
    code    text NOT NULL,
    name    text NOT NULL DEFAULT ''
);

-- Logged object properties (ObjectPropertyX dial); valueprovider names a function of IDObject
-- returning the logged Value.
CREATE TABLE IF NOT EXISTS objectpropertyx (
    id                          serial PRIMARY KEY,
    code                        text NOT NULL UNIQUE,
    name                        text NOT NULL DEFAULT '',
    icon                        text,
    idobjecttable               int,
    idobjectpropertytype        int,
    idobjectpropertycategory    int,
    source                      text,
    valueprovider               text
);

-- Activity log and change history -----------------------------------------------------------

CREATE TABLE IF NOT EXISTS toolactivitylog (
    id          serial PRIMARY KEY,
    toolcode    text NOT NULL,
    value       text,
    iduser      int,
    created     timestamp NOT NULL DEFAULT now()
);

CREATE OR REPLACE FUNCTION ptoolactivitylog_i(toolcode text, value text, iduser int) RETURNS void
    LANGUAGE sql AS $$
    INSERT INTO toolactivitylog (toolcode, value, iduser) VALUES ($1, $2, $3)
$$;

CREATE TABLE IF NOT EXISTS objecthistoryvaluequeue (
    id                  serial PRIMARY KEY,
    iduser              int,
    idobject            int,
    objectpropertycode  text NOT NULL,
    value               text,
    created             timestamp NOT NULL DEFAULT now()
);

-- The values as XML: <Object><Property Code=".." IDObject="..">value</Property>...</Object>.
CREATE OR REPLACE FUNCTION pobjecthistoryvaluequeue_i(iduser int, "values" text) RETURNS void
    LANGUAGE sql AS $$
    INSERT INTO objecthistoryvaluequeue (iduser, idobject, objectpropertycode, value)
    SELECT $1, x.idobject, x.code, x.value
    FROM XMLTABLE('/Object/Property' PASSING CAST($2 AS xml)
        COLUMNS code text PATH '@Code', idobject int PATH '@IDObject', value text PATH '.') x
$$;

-- The values as a table, passed as a JSON array of rows with IDObject, ObjectPropertyCode, Value.
CREATE OR REPLACE FUNCTION pobjecthistoryvaluequeue_direct_i(iduser int, objectpropertyvaluequeuetable jsonb) RETURNS void
    LANGUAGE sql AS $$
    INSERT INTO objecthistoryvaluequeue (iduser, idobject, objectpropertycode, value)
    SELECT $1, t."IDObject", t."ObjectPropertyCode", t."Value"
    FROM jsonb_to_recordset($2) AS t("IDObject" int, "ObjectPropertyCode" text, "Value" text)
$$;
