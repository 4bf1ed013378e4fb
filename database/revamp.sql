-- Revamp database on PostgreSQL, standing in for the Oracle server: each Oracle package is a
-- schema and each of its procedures a function, called by the parts in named notation.
-- Re-runnable: tables are created if missing, functions replaced.

create schema if not exists pck_utl_parameters;
create schema if not exists pck_api;
create schema if not exists pck_xfer;

create table if not exists system_parameters (
    parameter_name  text primary key,
    parameter_value text
);

-- Every system parameter, or only the names in the comma-separated list.
create or replace function pck_utl_parameters.getsystemparametersrs(pi_vparamlist text default null)
returns table (parameter_name text, parameter_value text)
language sql stable as $$
    select p.parameter_name, p.parameter_value
      from system_parameters p
     where pi_vparamlist is null
        or p.parameter_name = any (string_to_array(replace(pi_vparamlist, ' ', ''), ','))
     order by p.parameter_name;
$$;
