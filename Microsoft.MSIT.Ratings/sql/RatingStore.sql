-- Ratings store: tables and the stored procedures that 004's Store data services call, written
-- for PostgreSQL. Each procedure is a function named after the procedure, with p_<parameter>
-- arguments; output parameters are handed back with set_config('out.<name>', ...), and SQL
-- Server's error numbers are raised as SQLSTATE codes ('50000' to '50004').
CREATE TABLE IF NOT EXISTS rateditem (
    namespace varchar(255) NOT NULL, itemid varchar(4000) NOT NULL, title varchar(500),
    url varchar(1000), site varchar(100), internal boolean NOT NULL DEFAULT false, terms text,
    created timestamp NOT NULL DEFAULT now(), PRIMARY KEY (namespace, itemid));
CREATE TABLE IF NOT EXISTS contentsourcesite (
    namespace varchar(255) NOT NULL, site varchar(100) NOT NULL, PRIMARY KEY (namespace, site));
CREATE TABLE IF NOT EXISTS useraccount (
    accountid serial PRIMARY KEY, lobuserid varchar(50) NOT NULL UNIQUE,
    displayname varchar(100), jobrole varchar(50));
CREATE TABLE IF NOT EXISTS rating (
    ratingid serial PRIMARY KEY, namespace varchar(255) NOT NULL, itemid varchar(4000) NOT NULL,
    comment text, rating int NOT NULL, accountid int NOT NULL REFERENCES useraccount,
    site varchar(100), created timestamp NOT NULL DEFAULT now(),
    UNIQUE (namespace, itemid, accountid), FOREIGN KEY (namespace, itemid) REFERENCES rateditem);
CREATE TABLE IF NOT EXISTS ratingeval (
    ratingid int NOT NULL REFERENCES rating ON DELETE CASCADE,
    accountid int NOT NULL REFERENCES useraccount, eval boolean NOT NULL,
    PRIMARY KEY (ratingid, accountid));
CREATE TABLE IF NOT EXISTS ratingcomment (
    commentid serial PRIMARY KEY, ratingid int NOT NULL REFERENCES rating ON DELETE CASCADE,
    comment text, accountid int NOT NULL REFERENCES useraccount,
    created timestamp NOT NULL DEFAULT now());
-- Read by the EDS property providers' configured query.
CREATE TABLE IF NOT EXISTS edsuser (
    lobuserid varchar(50) PRIMARY KEY, displayname varchar(100), jobrole varchar(50));

CREATE OR REPLACE VIEW rateditemview AS
SELECT i.namespace AS "Namespace", i.itemid AS "ItemId", i.title AS "Title", i.url AS "Url",
    coalesce((SELECT avg(r.rating) FROM rating r
              WHERE r.namespace = i.namespace AND r.itemid = i.itemid), 0)::float8 AS "AverageRating",
    (SELECT count(*) FROM rating r
     WHERE r.namespace = i.namespace AND r.itemid = i.itemid)::int AS "TotalRatings",
    i.terms AS "Terms", i.created AS "Created"
FROM rateditem i;

CREATE OR REPLACE VIEW ratingview AS
SELECT r.ratingid AS "RatingId", r.namespace AS "Namespace", r.itemid AS "ItemId",
    r.comment AS "Comment", r.rating AS "Rating", r.created AS "Created",
    (SELECT count(*) FROM ratingeval e WHERE e.ratingid = r.ratingid AND e.eval)::int AS "PositiveEvalCount",
    (SELECT count(*) FROM ratingeval e WHERE e.ratingid = r.ratingid)::int AS "TotalEvalCount",
    (SELECT count(*) FROM ratingcomment c WHERE c.ratingid = r.ratingid)::int AS "TotalCommentCount",
    a.accountid AS "AccountId", a.lobuserid AS "LobUserId", a.displayname AS "DisplayName",
    a.jobrole AS "JobRole"
FROM rating r JOIN useraccount a ON a.accountid = r.accountid;

CREATE OR REPLACE VIEW ratingcommentview AS
SELECT c.commentid AS "CommentId", c.ratingid AS "RatingId", c.comment AS "Comment",
    c.created AS "Created", a.accountid AS "AccountId", a.lobuserid AS "LobUserId",
    a.displayname AS "DisplayName", a.jobrole AS "JobRole"
FROM ratingcomment c JOIN useraccount a ON a.accountid = c.accountid;

CREATE OR REPLACE VIEW useraccountview AS
SELECT accountid AS "AccountId", lobuserid AS "LobUserId", displayname AS "DisplayName",
    jobrole AS "JobRole"
FROM useraccount;

-- Items

CREATE OR REPLACE FUNCTION rateditem_get(p_namespace text, p_itemid text)
RETURNS SETOF rateditemview LANGUAGE sql AS $$
    SELECT * FROM rateditemview WHERE "Namespace" = p_namespace AND "ItemId" = p_itemid $$;

-- An item added from a site (not internal) needs that site to be granted the content source.
CREATE OR REPLACE FUNCTION rateditem_add(p_namespace text, p_itemid text, p_title text,
    p_url text, p_site text, p_internal boolean)
RETURNS SETOF rateditemview LANGUAGE plpgsql AS $$
BEGIN
    IF NOT p_internal AND NOT EXISTS (SELECT 1 FROM contentsourcesite
            WHERE namespace = p_namespace AND site = p_site) THEN
        RAISE EXCEPTION 'Site % has no access to content source %.', p_site, p_namespace
            USING ERRCODE = '50004';
    END IF;
    INSERT INTO rateditem (namespace, itemid, title, url, site, internal)
    VALUES (p_namespace, p_itemid, p_title, p_url, p_site, p_internal);
    RETURN QUERY SELECT * FROM rateditem_get(p_namespace, p_itemid);
END $$;

CREATE OR REPLACE FUNCTION rateditem_update(p_namespace text, p_itemid text, p_title text, p_url text)
RETURNS SETOF rateditemview LANGUAGE plpgsql AS $$
BEGIN
    UPDATE rateditem SET title = p_title, url = p_url
    WHERE namespace = p_namespace AND itemid = p_itemid;
    RETURN QUERY SELECT * FROM rateditem_get(p_namespace, p_itemid);
END $$;

-- p_itemids is <ROOT><item id="..." />...</ROOT>.
CREATE OR REPLACE FUNCTION rateditems_get(p_namespace text, p_itemids text)
RETURNS TABLE ("Namespace" varchar, "ItemId" varchar, "Title" varchar, "Url" varchar,
    "AverageRating" float8, "TotalRatings" int, "Terms" text, "Created" timestamp) LANGUAGE sql AS $$
    SELECT v."Namespace", v."ItemId", v."Title", v."Url", v."AverageRating", v."TotalRatings", v."Terms", v."Created"
    FROM rateditemview v
    WHERE v."Namespace" = p_namespace AND v."ItemId" IN
        (SELECT unnest(xpath('/ROOT/item/@id', p_itemids::xml))::text) $$;

-- Accounts

CREATE OR REPLACE FUNCTION useraccount_get(p_lobuserid text)
RETURNS SETOF useraccountview LANGUAGE sql AS $$
    SELECT * FROM useraccountview WHERE "LobUserId" = p_lobuserid $$;

CREATE OR REPLACE FUNCTION useraccount_add(p_lobuserid text, p_displayname text, p_jobrole text)
RETURNS SETOF useraccountview LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO useraccount (lobuserid, displayname, jobrole)
    VALUES (p_lobuserid, p_displayname, p_jobrole);
    RETURN QUERY SELECT * FROM useraccount_get(p_lobuserid);
END $$;

-- The accounts that rated an item.
CREATE OR REPLACE FUNCTION useraccounts_get(p_namespace text, p_itemid text)
RETURNS SETOF useraccountview LANGUAGE sql AS $$
    SELECT a.* FROM useraccountview a
    WHERE a."AccountId" IN (SELECT accountid FROM rating
                            WHERE namespace = p_namespace AND itemid = p_itemid)
    ORDER BY a."AccountId" $$;

-- Ratings

CREATE OR REPLACE FUNCTION rating_get(p_ratingid int)
RETURNS SETOF ratingview LANGUAGE sql AS $$
    SELECT * FROM ratingview WHERE "RatingId" = p_ratingid $$;

-- Ratings whose comment holds p_commenttext and whose rater's name or id holds p_usernametext,
-- from the site p_hostname; a null argument matches all.
CREATE OR REPLACE FUNCTION searchratingdata(p_commenttext text, p_usernametext text, p_hostname text)
RETURNS SETOF ratingview LANGUAGE sql AS $$
    SELECT v.* FROM ratingview v JOIN rating r ON r.ratingid = v."RatingId"
        JOIN rateditem i ON i.namespace = r.namespace AND i.itemid = r.itemid
    WHERE (p_commenttext IS NULL OR v."Comment" ILIKE '%' || p_commenttext || '%')
      AND (p_usernametext IS NULL OR v."DisplayName" ILIKE '%' || p_usernametext || '%'
           OR v."LobUserId" ILIKE '%' || p_usernametext || '%')
      AND (p_hostname IS NULL OR r.site = p_hostname OR i.site = p_hostname
           OR strpos(i.url, p_hostname) > 0)
    ORDER BY v."Created" DESC, v."RatingId" DESC $$;

-- One rating per account and item: a second one raises 50003.
CREATE OR REPLACE FUNCTION rating_add(p_namespace text, p_itemid text, p_comment text,
    p_rating int, p_accountid int, p_site text)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE new_id int;
BEGIN
    IF EXISTS (SELECT 1 FROM rating WHERE namespace = p_namespace AND itemid = p_itemid
               AND accountid = p_accountid) THEN
        RAISE EXCEPTION 'This rating already exists.' USING ERRCODE = '50003';
    END IF;
    INSERT INTO rating (namespace, itemid, comment, rating, accountid, site)
    VALUES (p_namespace, p_itemid, p_comment, p_rating, p_accountid, p_site)
    RETURNING ratingid INTO new_id;
    PERFORM set_config('out.ratingid', new_id::text, true);
END $$;

CREATE OR REPLACE FUNCTION rating_update(p_ratingid int, p_namespace text, p_itemid text,
    p_comment text, p_rating int, p_site text)
RETURNS void LANGUAGE sql AS $$
    UPDATE rating SET comment = p_comment, rating = p_rating
    WHERE ratingid = p_ratingid AND namespace = p_namespace AND itemid = p_itemid $$;

CREATE OR REPLACE FUNCTION saveratingcomments(p_ratingid int, p_comment text)
RETURNS void LANGUAGE sql AS $$
    UPDATE rating SET comment = p_comment WHERE ratingid = p_ratingid $$;

-- 50000: the rater evaluates their own rating; 50001: the account has evaluated it already.
CREATE OR REPLACE FUNCTION ratingeval_add(p_accountid int, p_ratingid int, p_eval boolean)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM rating WHERE ratingid = p_ratingid AND accountid = p_accountid) THEN
        RAISE EXCEPTION 'A reviewer cannot evaluate their own rating.' USING ERRCODE = '50000';
    END IF;
    IF EXISTS (SELECT 1 FROM ratingeval WHERE ratingid = p_ratingid AND accountid = p_accountid) THEN
        RAISE EXCEPTION 'This rating has already been evaluated by this reviewer.'
            USING ERRCODE = '50001';
    END IF;
    INSERT INTO ratingeval (ratingid, accountid, eval) VALUES (p_ratingid, p_accountid, p_eval);
END $$;

CREATE OR REPLACE FUNCTION rating_delete(p_ratingid int)
RETURNS void LANGUAGE sql AS $$ DELETE FROM rating WHERE ratingid = p_ratingid $$;

CREATE OR REPLACE FUNCTION ratings_get(p_namespace text, p_itemid text)
RETURNS SETOF ratingview LANGUAGE sql AS $$
    SELECT * FROM ratingview WHERE "Namespace" = p_namespace AND "ItemId" = p_itemid
    ORDER BY "Created" DESC, "RatingId" DESC $$;

-- Rows p_startrow to p_endrow (1-based, inclusive) in the order p_orderby names; the full count
-- goes to the output @TotalRows.
CREATE OR REPLACE FUNCTION ratings_getpage(p_namespace text, p_itemid text, p_orderby text,
    p_startrow int, p_endrow int)
RETURNS SETOF ratingview LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('out.totalrows', (SELECT count(*) FROM rating
        WHERE namespace = p_namespace AND itemid = p_itemid)::text, true);
    RETURN QUERY
    SELECT (v).* FROM (
        SELECT v, row_number() OVER (ORDER BY
            CASE p_orderby WHEN 'Created ASC, RatingId ASC' THEN v."Created" END ASC,
            CASE p_orderby WHEN 'Rating ASC, RatingId ASC' THEN v."Rating" END ASC,
            CASE p_orderby WHEN 'Rating DESC, RatingId DESC' THEN v."Rating" END DESC,
            CASE WHEN p_orderby NOT IN ('Created ASC, RatingId ASC', 'Rating ASC, RatingId ASC',
                'Rating DESC, RatingId DESC') THEN v."Created" END DESC,
            CASE WHEN p_orderby LIKE '%ASC' THEN v."RatingId" END ASC,
            v."RatingId" DESC) AS n
        FROM ratingview v WHERE v."Namespace" = p_namespace AND v."ItemId" = p_itemid) s
    WHERE n BETWEEN p_startrow AND p_endrow ORDER BY n;
END $$;

-- The ratings that one user gave to the items listed as <ROOT><item id="..." /></ROOT>.
CREATE OR REPLACE FUNCTION ratings_getbyitemidlist(p_namespace text, p_itemids text, p_lobuserid text)
RETURNS SETOF ratingview LANGUAGE sql AS $$
    SELECT * FROM ratingview
    WHERE "Namespace" = p_namespace AND "LobUserId" = p_lobuserid AND "ItemId" IN
        (SELECT unnest(xpath('/ROOT/item/@id', p_itemids::xml))::text) $$;

CREATE OR REPLACE FUNCTION rating_getbylobuserid(p_namespace text, p_itemid text, p_lobuserid text)
RETURNS SETOF ratingview LANGUAGE sql AS $$
    SELECT * FROM ratingview
    WHERE "Namespace" = p_namespace AND "ItemId" = p_itemid AND "LobUserId" = p_lobuserid $$;

-- Comments

CREATE OR REPLACE FUNCTION ratingcomment_get(p_commentid int)
RETURNS SETOF ratingcommentview LANGUAGE sql AS $$
    SELECT * FROM ratingcommentview WHERE "CommentId" = p_commentid $$;

CREATE OR REPLACE FUNCTION ratingcomment_add(p_accountid int, p_ratingid int, p_comment text)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE new_id int;
BEGIN
    INSERT INTO ratingcomment (ratingid, comment, accountid)
    VALUES (p_ratingid, p_comment, p_accountid) RETURNING commentid INTO new_id;
    PERFORM set_config('out.commentid', new_id::text, true);
END $$;

CREATE OR REPLACE FUNCTION ratingcomment_update(p_commentid int, p_comment text)
RETURNS void LANGUAGE sql AS $$
    UPDATE ratingcomment SET comment = p_comment WHERE commentid = p_commentid $$;

CREATE OR REPLACE FUNCTION ratingcomments_get(p_ratingid int)
RETURNS SETOF ratingcommentview LANGUAGE sql AS $$
    SELECT * FROM ratingcommentview WHERE "RatingId" = p_ratingid
    ORDER BY "Created" DESC, "CommentId" DESC $$;

CREATE OR REPLACE FUNCTION ratingcomments_getpage(p_ratingid int, p_orderby text,
    p_startrow int, p_endrow int)
RETURNS SETOF ratingcommentview LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('out.totalrows',
        (SELECT count(*) FROM ratingcomment WHERE ratingid = p_ratingid)::text, true);
    RETURN QUERY
    SELECT (v).* FROM (
        SELECT v, row_number() OVER (ORDER BY
            CASE p_orderby WHEN 'Created ASC, CommentId ASC' THEN v."Created" END ASC,
            CASE p_orderby WHEN 'Comment ASC, CommentId ASC' THEN v."Comment" END ASC,
            CASE p_orderby WHEN 'Comment DESC, CommentId DESC' THEN v."Comment" END DESC,
            CASE WHEN p_orderby NOT IN ('Created ASC, CommentId ASC', 'Comment ASC, CommentId ASC',
                'Comment DESC, CommentId DESC') THEN v."Created" END DESC,
            CASE WHEN p_orderby LIKE '%ASC' THEN v."CommentId" END ASC,
            v."CommentId" DESC) AS n
        FROM ratingcommentview v WHERE v."RatingId" = p_ratingid) s
    WHERE n BETWEEN p_startrow AND p_endrow ORDER BY n;
END $$;
