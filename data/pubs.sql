create table authors (au_id text, au_lname text);
insert into authors values ('172-32-1176', 'White'), ('213-46-8915', 'Green'), ('238-95-7766', 'Carson');
create table authors_copy (au_id text, au_lname text);
create table jobs (job_desc text, min_lvl int, max_lvl int);
insert into jobs values ('New Hire - Job not specified', 10, 10), ('Chief Executive Officer', 200, 250), ('Publisher', 150, 250);
