create table TestMARS (ID int, VAL int);
insert into TestMARS values (1, 10), (2, 20), (3, 30);
