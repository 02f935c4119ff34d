create table "Sales.SalesOrderDetail" (SalesOrderID int, ProductID int);
insert into "Sales.SalesOrderDetail" values (43659, 776), (43659, 777), (43660, 762), (43661, 745);
create table "Sales.SalesOrderDetailTemp" (SalesOrderID int, ProductID int);
create view "Sales.SalesInsert" as select * from "Sales.SalesOrderDetail";
