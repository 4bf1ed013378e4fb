-- Local settings for this machine, loaded by README's commands into the revamp database:
-- the services' system parameters and the sample patients.

insert into system_parameters (parameter_name, parameter_value) values
    ('BRASAVIK_AVX_BASEADDRESS', 'http://127.0.0.1:18080/'),
    ('BRASAVIK_AVX_CREDENTIALS', 'revamp:avx-local'),
    ('BRASAVIK_SVC_LIST_CAPACITY', '100'),
    ('BRASAVIK_SVC_START_INTERVAL', '5'),
    ('BRASAVIK_SVC_THREAD_INTERVAL', '300')
on conflict (parameter_name) do update set parameter_value = excluded.parameter_value;

-- Brasavik (vendor 2) patients of stubs/AvxApi/sample-data.json.
insert into patient_vendor (patient_id, vendor_id, external_id, start_date) values
    ('P-1001', 2, 'ECN-1001', date '2026-11-30'),
    ('P-1002', 2, 'ECN-1002', date '2026-11-30')
on conflict (patient_id, vendor_id) do nothing;

-- Zentevik SFTP on this machine's sshd (setup.sh starts it and writes ZENTEVIK_SFTP_HOSTKEY).
insert into system_parameters (parameter_name, parameter_value) values
    ('ZENTEVIK_SFTP_HOSTNAME', '127.0.0.1'),
    ('ZENTEVIK_SFTP_PORT', '2222'),
    ('ZENTEVIK_SFTP_USR', 'zentevik'),
    ('ZENTEVIK_SFTP_PWD', 'zentevik-local'),
    ('ZENTEVIK_SFTP_DATADIR', '/home/zentevik/outbound'),
    ('ZENTEVIK_SVC_LIST_CAPACITY', '500'),
    ('ZENTEVIK_SVC_START_INTERVAL', '5'),
    ('ZENTEVIK_SVC_THREAD_INTERVAL', '300')
on conflict (parameter_name) do update set parameter_value = excluded.parameter_value;
