-- Stand-in for the recorder's FoxPro tables call_log and status_list (in ../Data), as PostgreSQL tables.
create table if not exists call_log (
    dt timestamp,
    c_no numeric(3),
    phone_no char(10),
    phone_name char(20),
    caller_id char(20),
    called_id char(20),
    call_type char(1),
    remarks char(30)
);

create table if not exists status_list (
    c_no numeric(3),
    status char(20),
    call_type char(1)
);
