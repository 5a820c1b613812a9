/*
 * Seeds a demo product table, then registers a read interface by storing its output template in
 * EB_JSONMODEL_H and its single SQL in EB_JSONMODEL_D. It then runs that interface through
 * DynamicMethod.GetDynamicResult with a minimum-price parameter and prints the result.
 */
using System;
using EB_CORE;
using MibeLix;
using MibeLix.DynamicContent;

// 存一个自定义读取接口，再通过 DynamicMethod.GetDynamicResult 调用它
class Program
{
    static void Main()
    {
        var ds = new DataAccess();
        ds.RunQuery("create table if not exists DEMO_PRODUCT(CODE varchar(10) primary key, NAME varchar(50), PRICE decimal(10,2))");
        // Clearing the table first lets the program be rerun without the insert below failing on
        // the CODE primary key.
        ds.RunQuery("delete from DEMO_PRODUCT");
        ds.RunQuery("insert into DEMO_PRODUCT values('P1','Tea',8.5),('P2','Coffee',12),('P3','Cake',20)");

        // Removing both header and detail rows for this ID first keeps reruns from leaving
        // duplicate interface definitions.
        ds.RunQuery("delete from EB_JSONMODEL_H where EB_ID='demo.products'");
        ds.RunQuery("delete from EB_JSONMODEL_D where EB_ID='demo.products'");
        ds.RunQuery("insert into EB_JSONMODEL_H(EB_ID,EB_TYPE,EB_DESC,EB_DATA_MODEL)values('demo.products','read','商品列表',?)",
            NH.getParam("{PRODUCTS:[{CODE:'',NAME:'',PRICE:''}]}"));
        ds.RunQuery("insert into EB_JSONMODEL_D(EB_ID,EB_SQL_ID,EB_PROPERTY,EB_SQL)values('demo.products','demo.products.1','PRODUCTS',?)",
            NH.getParam("select CODE,NAME,PRICE from DEMO_PRODUCT where PRICE >= @MINPRICE order by CODE"));

        // With @MINPRICE set to 10, the stored SQL keeps rows whose PRICE is at least 10. Those
        // are P2 (12) and P3 (20), and each becomes one object in the PRODUCTS array of the
        // template.
        Console.WriteLine(DynamicMethod.GetDynamicResult("demo.products", "[{key:'@MINPRICE',value:'10'}]"));
    }
}
