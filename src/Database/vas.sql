-- Schéma vas: tabulky, které používají pomocníci pro logy (AdtDbLogHelper, GGdeladlHelper, GGinlgdvHelper).
CREATE DATABASE IF NOT EXISTS vas;

CREATE TABLE IF NOT EXISTS vas.ginsgdt (
    ixs_gdt      VARCHAR(12) NOT NULL PRIMARY KEY,
    nazev        VARCHAR(254),
    popis        VARCHAR(254),
    orj          VARCHAR(4),
    dat_od       DATETIME,
    dat_do       DATETIME,
    aktivita     SMALLINT,
    dat_zmena    DATETIME,
    zmenu_prov   VARCHAR(12),
    verze        INT,
    typ_gdt      SMALLINT,
    priorita_gdt SMALLINT,
    dnu_exs_adl  INT
);

CREATE TABLE IF NOT EXISTS vas.ginlgdt (
    ixs_gdt      VARCHAR(12) NOT NULL,
    dat_start    DATETIME NOT NULL,
    dat_stop     DATETIME,
    vysledek_txt VARCHAR(254),
    verze        INT,
    run_id       INT,
    PRIMARY KEY (ixs_gdt, dat_start)
);

CREATE TABLE IF NOT EXISTS vas.gintgdl (
    ixs_gdt   VARCHAR(12) NOT NULL,
    dat_start DATETIME NOT NULL,
    soubor    VARCHAR(1024),
    radek     INT,
    dat_od    DATETIME(3),
    dat_do    DATETIME(3),
    prikaz    VARCHAR(254),
    gor_err   INT,
    db_err    INT,
    isam_err  INT,
    txt_err   TEXT
);

CREATE TABLE IF NOT EXISTS vas.gdeladl (
    db_guid       VARCHAR(40),
    adl           VARCHAR(254) NOT NULL PRIMARY KEY,
    dat_start     DATETIME,
    ixs_gdt       VARCHAR(12),
    run_id        INT,
    dat_exs       DATETIME,
    lic           VARCHAR(40),
    mail_response VARCHAR(254),
    kopie         LONGBLOB
);

CREATE TABLE IF NOT EXISTS vas.ginlgde (
    run_id  INT NOT NULL PRIMARY KEY,
    ixs_gdt VARCHAR(12)
);

CREATE TABLE IF NOT EXISTS vas.ginctyg (
    typ_gdt     SMALLINT NOT NULL PRIMARY KEY,
    dnu_exs_adl INT
);

CREATE TABLE IF NOT EXISTS vas.ginsfun (
    fc   VARCHAR(4) NOT NULL,
    mail VARCHAR(254)
);

CREATE TABLE IF NOT EXISTS vas.ginlgdv (
    resp_id   VARCHAR(40) NOT NULL PRIMARY KEY,
    dat_zmena DATETIME,
    lic       VARCHAR(40),
    db_guid   VARCHAR(40),
    pc_name   VARCHAR(254),
    user_name VARCHAR(254),
    resp_stat INT,
    ixs_gdt   VARCHAR(12),
    dat_start DATETIME,
    verze     INT,
    run_id    INT,
    popis     TEXT,
    popis_rtf LONGBLOB
);
