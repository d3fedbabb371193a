-- Download tracking: the table and the stored procedures that 005's Download.aspx calls, written
-- for PostgreSQL (one function per procedure, p_<parameter> arguments).
CREATE TABLE IF NOT EXISTS download (
    downloadid serial PRIMARY KEY, userid varchar(255) NOT NULL, itemurl varchar(1000) NOT NULL,
    transfermode varchar(50), created timestamp NOT NULL DEFAULT now());

CREATE OR REPLACE FUNCTION registerdownload(p_userid text, p_itemurl text, p_transfermode text)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO download (userid, itemurl, transfermode) VALUES (p_userid, p_itemurl, p_transfermode) $$;

-- Every download of the item.
CREATE OR REPLACE FUNCTION downloads_getall(p_itemurl text)
RETURNS TABLE ("Total" int) LANGUAGE sql AS $$
    SELECT count(*)::int FROM download WHERE itemurl = p_itemurl $$;

-- The number of users who downloaded the item.
CREATE OR REPLACE FUNCTION downloads_getunique(p_itemurl text)
RETURNS TABLE ("Total" int) LANGUAGE sql AS $$
    SELECT count(DISTINCT userid)::int FROM download WHERE itemurl = p_itemurl $$;
