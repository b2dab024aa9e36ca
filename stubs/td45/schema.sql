-- Stand-in for the SQL Server database "td45" on PostgreSQL 15 (loaded by stubs/td45/start).
-- Only what the web app (src/Ixletor.Rechnung.Web) reads and writes: tables in schema dbo, the
-- dbo functions and "stored procedures" it calls, and the few T-SQL built-ins its SQL uses that
-- PostgreSQL lacks (ISNULL, LEN, + on strings, the collation name). Names are unquoted, so
-- PostgreSQL folds them to lower case and the app's mixed-case T-SQL names find them.
-- Type mapping: int -> integer, smallint -> smallint, money -> numeric(19,4),
-- datetime -> timestamp, varchar/nvarchar -> varchar, uniqueidentifier -> uuid.

CREATE SCHEMA dbo;

-- Unqualified table names (tblRechnung) resolve like SQL Server's default schema dbo.
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database()); END $$;
SET search_path = dbo, public;

-- ---------------------------------------------------------------- T-SQL built-ins (public)

-- ISNULL(a, b): the first argument unless it is NULL.
CREATE FUNCTION public.isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';

-- LEN(s): length without trailing blanks, as SQL Server counts it.
CREATE FUNCTION public.len(text) RETURNS integer
    LANGUAGE sql IMMUTABLE STRICT AS 'SELECT length(rtrim($1))';

-- s1 + s2 on strings: concatenation, NULL if either side is NULL.
CREATE FUNCTION public.tsql_concat(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 || $2';
CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tsql_concat);

-- COLLATE SQL_Latin1_General_CP1_CI_AS (folded to lower case): case-insensitive, accent-sensitive.
CREATE COLLATION public.sql_latin1_general_cp1_ci_as (provider = icu, locale = 'und-u-ks-level2', deterministic = false);

-- ---------------------------------------------------------------- tables

CREATE TABLE tblEinstellungGlobal (
    Name varchar(100) PRIMARY KEY,
    Wert varchar(4000)
);

CREATE TABLE tblLand (
    Land varchar(5) PRIMARY KEY,
    Bezeichnung varchar(100)
);

CREATE TABLE tblPfleger (
    PflegerID integer PRIMARY KEY,
    Vorname varchar(50),
    Nachname varchar(50)
);

CREATE TABLE tblBezugspersonen (
    BPersonID integer PRIMARY KEY,
    Anrede varchar(50),
    Titel varchar(50),
    Nachname varchar(100) NOT NULL,
    Vorname varchar(50),
    Feld1 varchar(100),
    Anschrift varchar(100) NOT NULL,
    Postleitzahl varchar(10) NOT NULL,
    Ort varchar(50) NOT NULL,
    Land varchar(5) NOT NULL
);

CREATE TABLE tblBezugspersonKostenträgerInfo (
    BPersonID integer PRIMARY KEY REFERENCES tblBezugspersonen,
    KTNummer varchar(50),
    BLZ varchar(20),
    KontoNr varchar(34),
    BIC varchar(11),
    IBAN varchar(34),
    KontoID varchar(50),
    UID varchar(20)
);

CREATE TABLE tblRechnung (
    RechnungID integer PRIMARY KEY,
    RNummer varchar(50),
    Datum timestamp NOT NULL,
    PflegerID integer REFERENCES tblPfleger,
    RechnungsText varchar(2000)
);

CREATE TABLE tblSenior (
    SeniorID integer PRIMARY KEY,
    Vorname varchar(50),
    Nachname varchar(50),
    SeniorenNummer varchar(20),
    SeniorenNummer1 varchar(20)
);

CREATE TABLE tblSenior1 (
    SeniorID integer PRIMARY KEY REFERENCES tblSenior,
    VNummer1 varchar(20),
    Geburtsdatum timestamp
);

CREATE TABLE tblSeniorRechnungsPosten (
    SenRechnungsPostenID integer PRIMARY KEY,
    SeniorID integer NOT NULL REFERENCES tblSenior
);

CREATE TABLE tblBezugspersonRechnungsPosten (
    BPeRechnungsPostenID integer PRIMARY KEY,
    SenRechnungsPostenID integer REFERENCES tblSeniorRechnungsPosten,
    RechnungID integer NOT NULL REFERENCES tblRechnung,
    BPersonID integer NOT NULL REFERENCES tblBezugspersonen,
    Bezeichnung varchar(200),
    Bezeichnung2 varchar(200),
    Anz numeric(19,4) NOT NULL DEFAULT 0,
    NettoBetrag numeric(19,4) NOT NULL DEFAULT 0,
    MwSt numeric(19,4) NOT NULL DEFAULT 0,
    Sortierung varchar(20),
    Periode smallint,
    Jahr smallint
);

-- Exactly these three columns in this order: BhCsvCreator reads "sbhl.*".
CREATE TABLE tblSeniorBHLeistungIDs (
    SeniorId integer PRIMARY KEY REFERENCES tblSenior,
    Verpflegskosten varchar(50),
    Eigenmittel varchar(50)
);

-- Invoice ids per host task (the host program's selection).
CREATE TABLE htblRechnungID (
    RechnungID integer NOT NULL,
    TaskID integer NOT NULL
);

-- Login tokens handed from the host program to the web app.
CREATE TABLE tblPflegerToken (
    Token uuid PRIMARY KEY,
    PflegerID integer NOT NULL REFERENCES tblPfleger,
    SeniorID integer,
    HostID integer,
    UseCase integer NOT NULL,
    Erstellt timestamp NOT NULL DEFAULT localtimestamp
);

-- ---------------------------------------------------------------- dbo functions

-- Global setting by name (case-insensitive like SQL Server's CI collation); NULL if missing.
CREATE FUNCTION dbo.tdGetEinstellungGlobal(name text) RETURNS text
    LANGUAGE sql STABLE AS
    'SELECT e.Wert FROM dbo.tblEinstellungGlobal e WHERE lower(e.Name) = lower($1) LIMIT 1';

-- Splits text at a delimiter into rows (items trimmed); NULL text gives no rows.
CREATE FUNCTION dbo.fnSplitInRows(list text, delimiter text) RETURNS TABLE(ItemValue text)
    LANGUAGE sql IMMUTABLE AS
    'SELECT btrim(x) FROM unnest(string_to_array($1, $2)) WITH ORDINALITY AS t(x, n) ORDER BY n';

-- Some per-Pfleger value for the login claims.
CREATE FUNCTION dbo.fnTdPValue(pflegerid integer) RETURNS text
    LANGUAGE sql STABLE AS 'SELECT ''P'' || $1::text';

-- ---------------------------------------------------------------- "stored procedures"
-- Called by the SqlClient stand-in as SELECT * FROM <name>(<inputs>); its output parameters are
-- filled from the same-named columns of the first row (all NULL when no row comes back).

-- Token check: nothing for an unknown token.
CREATE FUNCTION dbo.proctblPflegerTokenCheck(token uuid)
    RETURNS TABLE(PflegerId integer, SeniorId integer, HostId integer, UseCase integer)
    LANGUAGE sql STABLE AS
    'SELECT t.PflegerID, t.SeniorID, t.HostID, t.UseCase FROM dbo.tblPflegerToken t WHERE t.Token = $1';

-- Token create: a new random token for the use case and host, for the first Pfleger.
CREATE FUNCTION dbo.proctblPflegerTokenCreate(usecase integer, hostid integer)
    RETURNS TABLE(Token uuid)
    LANGUAGE sql AS
    'INSERT INTO dbo.tblPflegerToken(Token, PflegerID, SeniorID, HostID, UseCase)
         SELECT gen_random_uuid(), p.PflegerID, NULL, $2, $1
         FROM dbo.tblPfleger p ORDER BY p.PflegerID LIMIT 1
     RETURNING Token';
