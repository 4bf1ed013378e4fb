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

-- Brasavik (vendor 2) and Zentevik (vendor 1) patients: a clinic patient linked to the vendor's
-- external ID since a start date.
create table if not exists patient_vendor (
    patient_id  text not null,
    vendor_id   bigint not null,
    external_id text not null,
    start_date  date not null default current_date,
    primary key (patient_id, vendor_id)
);

-- CPAP sessions saved by CCPAP.Save, one per patient and therapy date, with their usage rows.
create table if not exists cpap_session (
    cpap_id      bigserial primary key,
    patient_id   text not null,
    external_id  text,
    therapy_date date not null,
    receipttime text,
    devicemode text,
    deviceserialno text,
    devicetype text,
    devicetypedesc text,
    settingpress text,
    settingmaxpress text,
    settingminpress text,
    settingeprtype text,
    settingeprlevel text,
    settingodithreshold text,
    settingibrenable text,
    settingepapautoenable text,
    settingipap text,
    settingepap text,
    settingautosetresponse text,
    settingminepap text,
    settingmaxepap text,
    settingminps text,
    settingmaxps text,
    sponttriggbreaths text,
    spontcycledbreaths text,
    tgtipap_95 text,
    tgtipap_50 text,
    tgtipap_max text,
    tgtepap_95 text,
    tgtepap_50 text,
    tgtepap_max text,
    leak_95 text,
    leak_50 text,
    leak_max text,
    resprate_95 text,
    resprate_50 text,
    resprate_max text,
    ieratio_95 text,
    ieratio_50 text,
    ieratio_max text,
    minutevent_95 text,
    minutevent_50 text,
    minutevent_max text,
    tidalvol_95 text,
    tidalvol_50 text,
    tidalvol_max text,
    spo2_95 text,
    spo2_50 text,
    spo2_min text,
    spo2_minbelow88 text,
    spo2_secbelowdynat text,
    alveolarvent_95 text,
    alveolarvent_50 text,
    alveolarvent_max text,
    ahi text,
    hi text,
    ai text,
    oai text,
    cai text,
    uai text,
    odi text,
    csr text,
    rera text,
    humidifier text,
    heatedtube text,
    ambhumidity text,
    minofuse text,
    unique (patient_id, therapy_date)
);

create table if not exists cpap_usage (
    cpap_id  bigint not null references cpap_session on delete cascade,
    mask_on  text,
    mask_off text
);

-- The gap of each link: days from the newest stored therapy date (else from the link's start) to
-- the process date, today.
create or replace view patient_cpap_gap as
select v.patient_id, v.vendor_id, v.external_id, current_date as process_date,
       (current_date - coalesce((select max(s.therapy_date) from cpap_session s where s.patient_id = v.patient_id), v.start_date))::bigint as cpap_gap
  from patient_vendor v;

create or replace function pck_xfer.getbrasavikitemlistrs()
returns table (patient_id text, external_id text, cpap_gap bigint, process_date date)
language sql stable as $$
    select g.patient_id, g.external_id, g.cpap_gap, g.process_date
      from patient_cpap_gap g
     where g.vendor_id = 2 and g.cpap_gap > 0
     order by g.patient_id;
$$;

create or replace function pck_xfer.importbrasavikcpap(
    pi_vpatientid text,
    pi_vtherapydate text,
    pi_vexternalid text,
    pi_vreceipttime text,
    pi_vdevicemode text,
    pi_vdeviceserialno text,
    pi_vdevicetype text,
    pi_vdevicetypedesc text,
    pi_vsettingpress text,
    pi_vsettingmaxpress text,
    pi_vsettingminpress text,
    pi_vsettingeprtype text,
    pi_vsettingeprlevel text,
    pi_vsettingodithreshold text,
    pi_vsettingibrenable text,
    pi_vsettingepapautoenable text,
    pi_vsettingipap text,
    pi_vsettingepap text,
    pi_vsettingautosetresponse text,
    pi_vsettingminepap text,
    pi_vsettingmaxepap text,
    pi_vsettingminps text,
    pi_vsettingmaxps text,
    pi_vsponttriggbreaths text,
    pi_vspontcycledbreaths text,
    pi_vtgtipap_95 text,
    pi_vtgtipap_50 text,
    pi_vtgtipap_max text,
    pi_vtgtepap_95 text,
    pi_vtgtepap_50 text,
    pi_vtgtepap_max text,
    pi_vleak_95 text,
    pi_vleak_50 text,
    pi_vleak_max text,
    pi_vresprate_95 text,
    pi_vresprate_50 text,
    pi_vresprate_max text,
    pi_vieratio_95 text,
    pi_vieratio_50 text,
    pi_vieratio_max text,
    pi_vminutevent_95 text,
    pi_vminutevent_50 text,
    pi_vminutevent_max text,
    pi_vtidalvol_95 text,
    pi_vtidalvol_50 text,
    pi_vtidalvol_max text,
    pi_vspo2_95 text,
    pi_vspo2_50 text,
    pi_vspo2_min text,
    pi_vspo2_minbelow88 text,
    pi_vspo2_secbelowdynat text,
    pi_valveolarvent_95 text,
    pi_valveolarvent_50 text,
    pi_valveolarvent_max text,
    pi_vahi text,
    pi_vhi text,
    pi_vai text,
    pi_voai text,
    pi_vcai text,
    pi_vuai text,
    pi_vodi text,
    pi_vcsr text,
    pi_vrera text,
    pi_vhumidifier text,
    pi_vheatedtube text,
    pi_vambhumidity text,
    pi_vminofuse text,
    out po_ncpapid bigint)
language sql as $$
    delete from cpap_session s where s.patient_id = pi_vpatientid and s.therapy_date = pi_vtherapydate::date;
    insert into cpap_session (patient_id, therapy_date, external_id, receipttime, devicemode, deviceserialno, devicetype, devicetypedesc, settingpress, settingmaxpress, settingminpress, settingeprtype, settingeprlevel, settingodithreshold, settingibrenable, settingepapautoenable, settingipap, settingepap, settingautosetresponse, settingminepap, settingmaxepap, settingminps, settingmaxps, sponttriggbreaths, spontcycledbreaths, tgtipap_95, tgtipap_50, tgtipap_max, tgtepap_95, tgtepap_50, tgtepap_max, leak_95, leak_50, leak_max, resprate_95, resprate_50, resprate_max, ieratio_95, ieratio_50, ieratio_max, minutevent_95, minutevent_50, minutevent_max, tidalvol_95, tidalvol_50, tidalvol_max, spo2_95, spo2_50, spo2_min, spo2_minbelow88, spo2_secbelowdynat, alveolarvent_95, alveolarvent_50, alveolarvent_max, ahi, hi, ai, oai, cai, uai, odi, csr, rera, humidifier, heatedtube, ambhumidity, minofuse)
    values (pi_vpatientid, pi_vtherapydate::date, pi_vexternalid, pi_vreceipttime, pi_vdevicemode, pi_vdeviceserialno, pi_vdevicetype, pi_vdevicetypedesc, pi_vsettingpress, pi_vsettingmaxpress, pi_vsettingminpress, pi_vsettingeprtype, pi_vsettingeprlevel, pi_vsettingodithreshold, pi_vsettingibrenable, pi_vsettingepapautoenable, pi_vsettingipap, pi_vsettingepap, pi_vsettingautosetresponse, pi_vsettingminepap, pi_vsettingmaxepap, pi_vsettingminps, pi_vsettingmaxps, pi_vsponttriggbreaths, pi_vspontcycledbreaths, pi_vtgtipap_95, pi_vtgtipap_50, pi_vtgtipap_max, pi_vtgtepap_95, pi_vtgtepap_50, pi_vtgtepap_max, pi_vleak_95, pi_vleak_50, pi_vleak_max, pi_vresprate_95, pi_vresprate_50, pi_vresprate_max, pi_vieratio_95, pi_vieratio_50, pi_vieratio_max, pi_vminutevent_95, pi_vminutevent_50, pi_vminutevent_max, pi_vtidalvol_95, pi_vtidalvol_50, pi_vtidalvol_max, pi_vspo2_95, pi_vspo2_50, pi_vspo2_min, pi_vspo2_minbelow88, pi_vspo2_secbelowdynat, pi_valveolarvent_95, pi_valveolarvent_50, pi_valveolarvent_max, pi_vahi, pi_vhi, pi_vai, pi_voai, pi_vcai, pi_vuai, pi_vodi, pi_vcsr, pi_vrera, pi_vhumidifier, pi_vheatedtube, pi_vambhumidity, pi_vminofuse)
    returning cpap_id;
$$;

create or replace function pck_xfer.importbrasavikcpapusage(pi_ncpapid bigint, pi_vmaskon text, pi_vmaskoff text)
returns void language sql as $$
    insert into cpap_usage (cpap_id, mask_on, mask_off) values (pi_ncpapid, pi_vmaskon, pi_vmaskoff);
$$;
