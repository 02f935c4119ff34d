create table orders (orderid int, employeeid int);
insert into orders values (10248, 5), (10249, 6), (10250, 4);
