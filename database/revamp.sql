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

-- Zentevik (vendor 1): the files recorded, and what each patient of a file brought.
create table if not exists data_file (
    vendor_id  bigint not null,
    data_name  text not null,
    data       text,
    created_at timestamptz not null default now(),
    primary key (vendor_id, data_name)
);

create table if not exists zentevik_xfer (
    xfer_id        bigserial primary key,
    file_name      text,
    external_id    text not null,
    first_name     text,
    last_name      text,
    middle_name    text,
    facility_id    text,
    patient_id     text,
    transferred_at timestamptz,
    created_at     timestamptz not null default now()
);

create table if not exists zentevik_profile (
    xfer_id      bigint not null references zentevik_xfer on delete cascade,
    setup_date   text,
    start_of_day text
);

create table if not exists zentevik_prescription (
    xfer_id           bigint not null references zentevik_xfer on delete cascade,
    device_issued     timestamptz,
    model             text,
    serial            text,
    therapy_mode      text,
    use_modem         text,
    humidifer         text,
    min_cpap_pressure text,
    max_cpap_pressure text
);

create table if not exists zentevik_day (
    xfer_id   bigint not null references zentevik_xfer on delete cascade,
    time_zone text,
    day_start timestamptz,
    day_end   timestamptz,
    totalconntime text,
    totalblowertime text,
    apneahypoindex text,
    apneaidx text,
    hypopneaindx text,
    obstrairapneaidx text,
    clearairwapneaidx text,
    flowlimitidx text,
    vibratorysnoreidx text,
    reraidx text,
    pctperiodbreath text,
    averageleak text,
    maximumleak text,
    leak_90pct text,
    totallargeleakduration text,
    avgcpappressure text,
    maxcpappressure text,
    mincpappressure text,
    cpappressure_90pct text,
    totclasshumidtime text,
    totsystemonehumidtime text,
    totheatedtubehumidtime text,
    totpassoverhumidtime text,
    totdisconnectedhumidtime text,
    toterrorhumiditime text,
    averagehumidsetting text,
    averageambienttemp text,
    averageambienthumid text
);

create table if not exists zentevik_session (
    xfer_id             bigint not null references zentevik_xfer on delete cascade,
    device_therapy_mode text,
    event_name          text,
    time_zone           text,
    event_start         timestamptz,
    event_end           timestamptz
);

create or replace function pck_xfer.existsdatafile(pi_nvendorid bigint, pi_vdataname text, out po_nexists bigint)
language sql stable as $$
    select count(*) from data_file d where d.vendor_id = pi_nvendorid and d.data_name = pi_vdataname;
$$;

create or replace function pck_xfer.putdatafile(pi_nvendorid bigint, pi_vdataname text, pi_cldata text)
returns void language sql as $$
    insert into data_file (vendor_id, data_name, data) values (pi_nvendorid, pi_vdataname, pi_cldata)
    on conflict (vendor_id, data_name) do update set data = excluded.data, created_at = now();
$$;

-- A transfer for one patient of a file; PATIENTID is the patient linked to that external ID, if any.
create or replace function pck_xfer.importzentevikpatientrs(pi_vfilename text, pi_vexternalid text, pi_vfirstname text,
    pi_vlastname text, pi_vmiddlename text, pi_vfacilityid text)
returns table (xferid bigint, patientid text)
language sql as $$
    insert into zentevik_xfer (file_name, external_id, first_name, last_name, middle_name, facility_id)
    values (pi_vfilename, pi_vexternalid, pi_vfirstname, pi_vlastname, pi_vmiddlename, pi_vfacilityid)
    returning xfer_id, (select v.patient_id from patient_vendor v where v.vendor_id = 1 and v.external_id = pi_vexternalid);
$$;

create or replace function pck_xfer.importzentevikprofile(pi_vfilename text, pi_vexternalid text, pi_nxferid bigint,
    pi_vsetupdate text, pi_vstartofday text)
returns void language sql as $$
    insert into zentevik_profile (xfer_id, setup_date, start_of_day) values (pi_nxferid, pi_vsetupdate, pi_vstartofday);
$$;

create or replace function pck_xfer.importzentevikprescription(pi_vfilename text, pi_vexternalid text, pi_nxferid bigint,
    pi_dtdeviceissueddate timestamptz, pi_vmodel text, pi_vserial text, pi_vtherapymode text, pi_vusemodem text,
    pi_vhumidifer text, pi_vmincpappressure text, pi_vmaxcpappressure text)
returns void language sql as $$
    insert into zentevik_prescription (xfer_id, device_issued, model, serial, therapy_mode, use_modem, humidifer, min_cpap_pressure, max_cpap_pressure)
    values (pi_nxferid, pi_dtdeviceissueddate, pi_vmodel, pi_vserial, pi_vtherapymode, pi_vusemodem, pi_vhumidifer, pi_vmincpappressure, pi_vmaxcpappressure);
$$;

create or replace function pck_xfer.importzentevikday(pi_vfilename text, pi_vexternalid text, pi_nxferid bigint,
    pi_vpatfacilityid text, pi_vpattimezone text, pi_dtdaystart timestamptz, pi_dtdayend timestamptz,
    pi_vtotalconntime text,
    pi_vtotalblowertime text,
    pi_vapneahypoindex text,
    pi_vapneaidx text,
    pi_vhypopneaindx text,
    pi_vobstrairapneaidx text,
    pi_vclearairwapneaidx text,
    pi_vflowlimitidx text,
    pi_vvibratorysnoreidx text,
    pi_vreraidx text,
    pi_vpctperiodbreath text,
    pi_vaverageleak text,
    pi_vmaximumleak text,
    pi_v90pctleak text,
    pi_vtotallargeleakduration text,
    pi_vavgcpappressure text,
    pi_vmaxcpappressure text,
    pi_vmincpappressure text,
    pi_v90pctcpappressure text,
    pi_vtotclasshumidtime text,
    pi_vtotsystemonehumidtime text,
    pi_vtotheatedtubehumidtime text,
    pi_vtotpassoverhumidtime text,
    pi_vtotdisconnectedhumidtime text,
    pi_vtoterrorhumiditime text,
    pi_vaveragehumidsetting text,
    pi_vaverageambienttemp text,
    pi_vaverageambienthumid text)
returns void language sql as $$
    insert into zentevik_day (xfer_id, time_zone, day_start, day_end, totalconntime, totalblowertime, apneahypoindex, apneaidx, hypopneaindx, obstrairapneaidx, clearairwapneaidx, flowlimitidx, vibratorysnoreidx, reraidx, pctperiodbreath, averageleak, maximumleak, leak_90pct, totallargeleakduration, avgcpappressure, maxcpappressure, mincpappressure, cpappressure_90pct, totclasshumidtime, totsystemonehumidtime, totheatedtubehumidtime, totpassoverhumidtime, totdisconnectedhumidtime, toterrorhumiditime, averagehumidsetting, averageambienttemp, averageambienthumid)
    values (pi_nxferid, pi_vpattimezone, pi_dtdaystart, pi_dtdayend, pi_vtotalconntime, pi_vtotalblowertime, pi_vapneahypoindex, pi_vapneaidx, pi_vhypopneaindx, pi_vobstrairapneaidx, pi_vclearairwapneaidx, pi_vflowlimitidx, pi_vvibratorysnoreidx, pi_vreraidx, pi_vpctperiodbreath, pi_vaverageleak, pi_vmaximumleak, pi_v90pctleak, pi_vtotallargeleakduration, pi_vavgcpappressure, pi_vmaxcpappressure, pi_vmincpappressure, pi_v90pctcpappressure, pi_vtotclasshumidtime, pi_vtotsystemonehumidtime, pi_vtotheatedtubehumidtime, pi_vtotpassoverhumidtime, pi_vtotdisconnectedhumidtime, pi_vtoterrorhumiditime, pi_vaveragehumidsetting, pi_vaverageambienttemp, pi_vaverageambienthumid);
$$;

create or replace function pck_xfer.importzenteviksession(pi_vfilename text, pi_vexternalid text, pi_nxferid bigint,
    pi_vpatfacilityid text, pi_vdevicetherapymode text, pi_veventname text, pi_vpattimezone text,
    pi_dteventstart timestamptz, pi_dteventend timestamptz)
returns void language sql as $$
    insert into zentevik_session (xfer_id, device_therapy_mode, event_name, time_zone, event_start, event_end)
    values (pi_nxferid, pi_vdevicetherapymode, pi_veventname, pi_vpattimezone, pi_dteventstart, pi_dteventend);
$$;

-- Records the transfer of a file's data to the linked patient.
create or replace function pck_xfer.xferzentevikcpap(pi_vfilename text, pi_vexternalid text, pi_nxferid bigint, pi_vpatientid text)
returns void language sql as $$
    update zentevik_xfer x set patient_id = pi_vpatientid, transferred_at = now() where x.xfer_id = pi_nxferid;
$$;

-- Transfers the earlier imports whose external ID has since been linked to a patient.
create or replace function pck_xfer.researchzentevikdevice()
returns void language sql as $$
    update zentevik_xfer x set patient_id = v.patient_id, transferred_at = now()
      from patient_vendor v
     where x.patient_id is null and v.vendor_id = 1 and v.external_id = x.external_id;
$$;

-- Imported Zentevik patients whose prescribed device has that serial, at that clinic.
create or replace function pck_api.searchexternalidwithzentevik(pi_vdevicesn text, pi_vclinicid text)
returns table (external_id text, patient_data text)
language sql stable as $$
    select distinct x.external_id, concat_ws(' ', x.first_name, x.middle_name, x.last_name)
      from zentevik_xfer x
      join zentevik_prescription p on p.xfer_id = x.xfer_id
     where p.serial = pi_vdevicesn and x.facility_id = pi_vclinicid
     order by 1;
$$;

-- A patient's vendor link with its process date and gap (the Brasavik item list's rule).
create or replace function pck_api.getexternalidwithgaprs(pi_vpatientid text)
returns table (external_id text, vendor_id bigint, process_date date, cpap_gap bigint)
language sql stable as $$
    select g.external_id, g.vendor_id, g.process_date, g.cpap_gap
      from patient_cpap_gap g
     where g.patient_id = pi_vpatientid;
$$;
