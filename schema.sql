CREATE TABLE operations (flag INTEGER NOT NULL);
CREATE TABLE rep_replicateur (no_rep_replicateur BIGINT PRIMARY KEY, no_magasin BIGINT NOT NULL);
CREATE TABLE app_access (
    no_app_access BIGSERIAL PRIMARY KEY,
    guid TEXT NOT NULL,
    no_profil BIGINT NOT NULL,
    push_subscription TEXT,
    apps_id TEXT NOT NULL,
    no_rep_replicateur_use BIGINT
);
CREATE TABLE user_params (nom TEXT PRIMARY KEY, valeur TEXT NOT NULL);
CREATE TABLE profil_parametre (no_profil BIGINT NOT NULL, nom TEXT NOT NULL, valeur BOOLEAN NOT NULL);
CREATE TABLE profil_droit (no_profil BIGINT NOT NULL, droit INTEGER NOT NULL);
