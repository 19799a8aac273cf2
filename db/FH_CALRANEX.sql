-- Schema of the database FH_CALRANEX in PostgreSQL's dialect, as the SQL Server stand-in
-- (stubs/SqlServer) runs it: "exec sp @p = v, ..." arrives as "select * from sp(p => v, ...)".
-- b2b_3b18 sends every value as quoted text, so the columns are text.

create table B2B_3B18_Cab
(
    ID_B2B_3B18_Cab bigint generated always as identity primary key,
    C3B18_ShipFrom text,
    C3B18_ShipTo text,
    C3B18_BillTo text,
    C3B18_ShipmentNo text,
    C3B18_SalesOrderNumber text,
    C3B18_ShipDate text,
    C3B18_SalesOrderDate text,
    C3B18_WayBill text,
    C3B18_Quantity_Boxes text,
    C3B18_SCAC_Code_for_the_Carrier text,
    C3B18_Weight_Value text,
    C3B18_Incoterms text,
    C3B18_ExchangeRate text,
    C3B18_Related_Party_to_Transaction text,
    C3B18_Tax_ID text,
    C3B18_Destination_Control_Statement text,
    C3B18_Items_Footer text,
    C3B18_Currency_Code text,
    C3B18_Shipping_Via text,
    C3B18_Instructions text,
    C3B18_ShipFromAddress text,
    C3B18_ShipToAddress text,
    C3B18_BillToAddress text,
    C3B18_ShipFromCity text,
    C3B18_ShipToCity text,
    C3B18_BillToCity text,
    C3B18_ShipFromCountry text,
    C3B18_ShipToCountry text,
    C3B18_BillToCountry text,
    C3B18_CountryOfUltimateDestination text,
    C3B18_freightforwarder text,
    C3B18_ShipFrom2 text,
    C3B18_ShipTo2 text,
    C3B18_BillTo2 text,
    C3B18_ValorTotalFactura text,
    C3B18_PesoTotal text,
    C3B18_HouseWaybill text,
    C3B18_TransactionCode text,
    C3B18_ChargeCode text,
    C3B18_Archivo text,
    C3B18_Origen text,
    C3B18_Respuesta_gwlss text
);

create table B2B_3B18_Det
(
    ID_B2B_3B18_Det bigint generated always as identity primary key,
    ID_B2B_3B18_Cab bigint not null references B2B_3B18_Cab,
    D3B18_Product_Description text,
    D3B18_Serial_Number text,
    D3B18_Country_Of_Origin text,
    D3B18_Item_ID text,
    D3B18_Total_Amount_per_Line text,
    D3B18_Quantity text,
    D3B18_Line_Number text,
    D3B18_License_Exception text,
    D3B18_ECCN text,
    D3B18_HTS_Code text,
    D3B18_HTS_Description text,
    D3B18_Unit_Price text,
    D3B18_Instructions text
);

-- Stores a header; a shipment number already stored is refused with Error 1.
create function sp_FHL_3b18Cab
(
    C3B18_ShipFrom text,
    C3B18_ShipTo text,
    C3B18_BillTo text,
    C3B18_ShipmentNo text,
    C3B18_SalesOrderNumber text,
    C3B18_ShipDate text,
    C3B18_SalesOrderDate text,
    C3B18_WayBill text,
    C3B18_Quantity_Boxes text,
    C3B18_SCAC_Code_for_the_Carrier text,
    C3B18_Weight_Value text,
    C3B18_Incoterms text,
    C3B18_ExchangeRate text,
    C3B18_Related_Party_to_Transaction text,
    C3B18_Tax_ID text,
    C3B18_Destination_Control_Statement text,
    C3B18_Items_Footer text,
    C3B18_Currency_Code text,
    C3B18_Shipping_Via text,
    C3B18_Instructions text,
    C3B18_ShipFromAddress text,
    C3B18_ShipToAddress text,
    C3B18_BillToAddress text,
    C3B18_ShipFromCity text,
    C3B18_ShipToCity text,
    C3B18_BillToCity text,
    C3B18_ShipFromCountry text,
    C3B18_ShipToCountry text,
    C3B18_BillToCountry text,
    C3B18_CountryOfUltimateDestination text,
    C3B18_freightforwarder text,
    C3B18_ShipFrom2 text,
    C3B18_ShipTo2 text,
    C3B18_BillTo2 text,
    C3B18_ValorTotalFactura text,
    C3B18_PesoTotal text,
    C3B18_HouseWaybill text,
    C3B18_TransactionCode text,
    C3B18_ChargeCode text,
    C3B18_Archivo text,
    C3B18_Origen text,
    C3B18_Respuesta_gwlss text
)
returns table ("Error" integer, "Descripcion" text, "ID_B2B_3B18_Cab" bigint)
language plpgsql
as $$
begin
    if exists (select 1 from B2B_3B18_Cab c where c.C3B18_ShipmentNo = sp_FHL_3b18Cab.C3B18_ShipmentNo) then
        return query select 1, 'El embarque ' || sp_FHL_3b18Cab.C3B18_ShipmentNo || ' ya fue registrado', null::bigint;
        return;
    end if;

    return query
    insert into B2B_3B18_Cab
    values
    (
        default, C3B18_ShipFrom, C3B18_ShipTo, C3B18_BillTo, C3B18_ShipmentNo,
        C3B18_SalesOrderNumber, C3B18_ShipDate, C3B18_SalesOrderDate, C3B18_WayBill,
        C3B18_Quantity_Boxes, C3B18_SCAC_Code_for_the_Carrier, C3B18_Weight_Value,
        C3B18_Incoterms, C3B18_ExchangeRate, C3B18_Related_Party_to_Transaction, C3B18_Tax_ID,
        C3B18_Destination_Control_Statement, C3B18_Items_Footer, C3B18_Currency_Code,
        C3B18_Shipping_Via, C3B18_Instructions, C3B18_ShipFromAddress, C3B18_ShipToAddress,
        C3B18_BillToAddress, C3B18_ShipFromCity, C3B18_ShipToCity, C3B18_BillToCity,
        C3B18_ShipFromCountry, C3B18_ShipToCountry, C3B18_BillToCountry,
        C3B18_CountryOfUltimateDestination, C3B18_freightforwarder, C3B18_ShipFrom2,
        C3B18_ShipTo2, C3B18_BillTo2, C3B18_ValorTotalFactura, C3B18_PesoTotal,
        C3B18_HouseWaybill, C3B18_TransactionCode, C3B18_ChargeCode, C3B18_Archivo,
        C3B18_Origen, C3B18_Respuesta_gwlss
    )
    returning 0, ''::text, B2B_3B18_Cab.ID_B2B_3B18_Cab;
end
$$;

-- Stores one detail row under its header and answers 0.
create function sp_FHL_3b18Det
(
    ID_B2B_3B18_Cab bigint,
    D3B18_Product_Description text,
    D3B18_Serial_Number text,
    D3B18_Country_Of_Origin text,
    D3B18_Item_ID text,
    D3B18_Total_Amount_per_Line text,
    D3B18_Quantity text,
    D3B18_Line_Number text,
    D3B18_License_Exception text,
    D3B18_ECCN text,
    D3B18_HTS_Code text,
    D3B18_HTS_Description text,
    D3B18_Unit_Price text,
    D3B18_Instructions text
)
returns table ("Error" integer)
language sql
as $$
    insert into B2B_3B18_Det
    values
    (
        default, sp_FHL_3b18Det.ID_B2B_3B18_Cab, D3B18_Product_Description, D3B18_Serial_Number,
        D3B18_Country_Of_Origin, D3B18_Item_ID, D3B18_Total_Amount_per_Line, D3B18_Quantity,
        D3B18_Line_Number, D3B18_License_Exception, D3B18_ECCN, D3B18_HTS_Code,
        D3B18_HTS_Description, D3B18_Unit_Price, D3B18_Instructions
    )
    returning 0;
$$;
