-- Usage log written by ZallaFen.AzureDB.WriteLogInformation (PostgreSQL)
CREATE TABLE IF NOT EXISTS addin_log (
    id serial primary key,
    logged_at timestamp not null,
    addin_name text,
    version text,
    company_name text,
    license_key text,
    info text,
    app_info text
);
