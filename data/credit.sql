create table member (member_no int, lastname text);
insert into member values (1, 'Anderson'), (2, 'Barr'), (3, 'Chen');
create table charge (charge_no int, member_no int, charge_code text);
insert into charge values (1, 3, 'N'), (2, 1, 'N'), (500000, 2, 'N'), (600000, 1, 'N');
