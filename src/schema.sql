-- The tables that the job reads and writes (PostgreSQL).
create table mandator (
    id uuid primary key,
    name text not null,
    baseveldabexurl text,
    active boolean not null default true,
    azuresync xml,
    scriptuserid integer,
    defaultorganisationunit uuid
);

-- A row without mandatorid holds a global setting.
create table configuration (
    key text not null,
    mandatorid uuid references mandator (id),
    value text
);

create table users (
    id serial primary key,
    mandatorid uuid not null references mandator (id),
    logon text not null,
    azureid uuid unique,
    securityid integer not null default 0,
    userstatus integer not null default 0,
    userstatusstart timestamp,
    firstname text,
    lastname text,
    email text,
    jobtitle text,
    department text,
    mobilephone text,
    street text,
    zipcode text,
    city text,
    phone text,
    country text
);

create table userorganisationunit (
    userid integer not null references users (id),
    organisationunitid uuid not null,
    position integer not null,
    primary key (userid, organisationunitid)
);
