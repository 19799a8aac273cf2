/*
 * Reads a shipment XML file named by Archivo and records it in a database through stored
 * procedures. b2b_3b18 is the entry point. It reads header fields (identifiers, weight, incoterms,
 * notes, total value) with namespaced XPath queries and fills ship-from, ship-to and bill-to
 * values from the order of PhysicalAddress elements. It then calls Proc_3b18Det, which reads each
 * line item by fixed child positions into the shared colProductos and ocSeries fields. After the
 * header procedure returns an id, one detail procedure runs per serial entry whose Renglon matches
 * a product. Depura collects a text trace of the visited nodes, and B2B_Error holds the failure
 * text; Archivo must be set before any parsing method is called.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace MiviTec.B2B.Decodificador
{
    /// <summary>
    /// An instance keeps the parsed items, the last header id and the trace between calls; b2b_3b18
    /// clears the collections and Depura at its start, so each call works on one file.
    /// </summary>
    public class b2b_Decodifica
    {
        
        
        #region ATRIBUTOS
        


        /// <summary>
        /// Path of the XML file; each parsing method loads the file from this path on every call,
        /// so b2b_3b18 reads it twice (once through XPathDocument and once in Proc_3b18Det).
        /// </summary>
        private string m_Archivo = "";      
        public string Archivo
        {
            set { m_Archivo = value; }
            get { return m_Archivo; }
        }

        /// <summary>
        /// Set only on the failure paths of b2b_3b18 and never cleared on success, so callers
        /// should read it only after a false return.
        /// </summary>
        private string m_Error= "";
        public string B2B_Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }



        /// <summary>
        /// One DataAccess instance serves the header query and every detail call; each use
        /// overwrites Sentencia before executing it.
        /// </summary>
        private DataAccess oPers = new DataAccess();

        /// <summary>
        /// Key returned by the header procedure; every detail statement passes it so the lines
        /// attach to that header.
        /// </summary>
        private long ID_B2B_3B18_Cab = 0;

        /// <summary>
        /// Passed by ref to Proc_3b18Det, which replaces it with a new Productos per line item, so
        /// afterwards it refers to the last item read.
        /// </summary>
        private Productos oProducto = null;
        /// <summary>
        /// Filled by Proc_3b18Det with one Productos per ShipmentLineItem, in document order.
        /// </summary>
        private ProductoCollection colProductos = new ProductoCollection();

        /// <summary>
        /// Holds one SerialProduct per unit of a line item, linked back to its product only through
        /// the shared Renglon value.
        /// </summary>
        private SerialProduct oSeries =null; 
        private SeriesCollection ocSeries = new SeriesCollection();
        private string m_Depura;
        
        #endregion

        #region METODOS


        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null is returned as null, which string concatenation renders as nothing
        /// between the quotes.
        /// </summary>
        private static string SqlTexto(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }


        /// <summary>
        /// Finds the line items by fixed child indexes: 6 line number, 7 description, 8 item id, 9
        /// quantity, 1 value, 10 origin country and serial entries. XmlDocument drops
        /// whitespace-only text by default, so the indexes count elements in document order, and
        /// any missing or extra element shifts every position after it. Products go into the
        /// colProductos field and serials into ocSeries.
        /// </summary>
        private string Proc_3b18Det(ref Productos producto, ref ProductoCollection oColProd)
        {
            // The return value stays "Ok" on every path that reaches the end; any parse or index
            // failure surfaces as an exception instead, and b2b_3b18 calls this outside its try
            // block.
            string strRetorno = "Ok";

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Archivo);
            // Matches the element name as written in the file, so a prefixed element (for example
            // with a namespace prefix) would not be found by this bare name.
            XmlNodeList Mynodes = xDoc.GetElementsByTagName("ShipmentLineItem");

            // Only the first item's children gate the loop: if it has any, every item is
            // processed. At least one ShipmentLineItem must exist, because Item(0) is read
            // directly.
            if (Mynodes.Item(0).HasChildNodes)
            {
                foreach (XmlNode lonode in Mynodes)
                {
                    producto = new Productos();
                    producto.Claveproducto = lonode.ChildNodes[8].ChildNodes[0].ChildNodes[0].Value;
                    producto.Descripcion = lonode.ChildNodes[7].ChildNodes[0].ChildNodes[0].Value;
                    producto.Renglon = lonode.ChildNodes[6].ChildNodes[0].Value;

                    producto.CantidadComercial = lonode.ChildNodes[9].ChildNodes[0].ChildNodes[0].Value;
                    // The origin country comes from the first entry under the second child of
                    // position 10; the same entry list holds the serial numbers read below.
                    producto.PaisOrigen = lonode.ChildNodes[10].ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].Value;


                    // Quantity must parse as an int; a zero or negative quantity creates no serial
                    // entries, but the product is still added to colProductos.
                    if (int.Parse(producto.CantidadComercial) > 0)
                    {

                        // For a quantity above one, entry i under ChildNodes[10].ChildNodes[1]
                        // supplies the i-th serial; for example a quantity of 3 reads entries 0, 1
                        // and 2, so the file must hold at least as many entries as the quantity.
                        if (int.Parse(producto.CantidadComercial) > 1)
                        {
                            // The quantity text is parsed again on every iteration of the loop
                            // test.
                            for (int i = 0; i < int.Parse(producto.CantidadComercial); i++)
                            {

                                oSeries = new SerialProduct();

                                oSeries.Claveproducto = lonode.ChildNodes[8].ChildNodes[0].ChildNodes[0].Value;

                                // The serial is the text of the second child of the entry.
                                oSeries.NumerodeSerie = lonode.ChildNodes[10].ChildNodes[1].ChildNodes[i].ChildNodes[1].ChildNodes[0].Value;
                                oSeries.Renglon = lonode.ChildNodes[6].ChildNodes[0].Value;
                                // Valor and ValorUnitario both come from the same node under
                                // position 1, so each unit carries that value unchanged.
                                oSeries.Valor = lonode.ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].ChildNodes[0].Value;
                                oSeries.ValorUnitario = lonode.ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].ChildNodes[0].Value;
                                ocSeries.Add(oSeries);
                            }

                        }
                        else
                        {
                            // Single unit: only Valor is set here, so ValorUnitario keeps whatever
                            // default SerialProduct gives it.
                            oSeries = new SerialProduct();
                            oSeries.Claveproducto = lonode.ChildNodes[8].ChildNodes[0].ChildNodes[0].Value;
                            // An entry with only one child has no serial element, so an empty
                            // serial number is stored instead of reading a missing child.
                            if (lonode.ChildNodes[10].ChildNodes[1].ChildNodes[0].ChildNodes.Count > 1)
                            {
                                oSeries.NumerodeSerie = lonode.ChildNodes[10].ChildNodes[1].ChildNodes[0].ChildNodes[1].ChildNodes[0].Value;
                            }
                            else
                                oSeries.NumerodeSerie = "";

                            oSeries.Renglon = lonode.ChildNodes[6].ChildNodes[0].Value;
                            oSeries.Valor = lonode.ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].ChildNodes[0].Value;
                            ocSeries.Add(oSeries);
                        }

                    }


                    // Each trace line has the form ItemName<ChildName:value>; these lines repeat
                    // the reads above, so they add nothing to the collections and only need the
                    // same positions to exist.
                    Depura = Depura + lonode.Name + "<" + lonode.ChildNodes[8].Name + ":" + lonode.ChildNodes[8].ChildNodes[0].ChildNodes[0].Value + ">" + Environment.NewLine;
                    Depura = Depura + lonode.Name + "<" + lonode.ChildNodes[7].Name + ":" + lonode.ChildNodes[7].ChildNodes[0].ChildNodes[0].Value + ">" + Environment.NewLine;


                    Depura = Depura + lonode.Name + "<" + lonode.ChildNodes[6].Name + ":" + lonode.ChildNodes[6].ChildNodes[0].Value + ">" + Environment.NewLine;


                    Depura = Depura + lonode.Name + "<" + lonode.ChildNodes[9].Name + ":" + lonode.ChildNodes[9].ChildNodes[0].ChildNodes[0].Value + ">" + Environment.NewLine;

                    // Position 2 is read only for the trace; it must still have a child with a
                    // text child, or this line throws.
                    Depura = Depura + lonode.Name + "<" + lonode.ChildNodes[2].ChildNodes[0].Name + ":" + lonode.ChildNodes[2].ChildNodes[0].ChildNodes[0].Value + ">" + Environment.NewLine;

                    Depura = Depura + lonode.Name + "<" + lonode.ChildNodes[10].ChildNodes[1].ChildNodes[0].ChildNodes[0].Name + ":" + lonode.ChildNodes[10].ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].Value + ">" + Environment.NewLine;
                    // The value node traced here is the same node used for Valor above.
                    Depura = Depura + lonode.ChildNodes[1].Name + "><" + lonode.ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].Name + "><" + lonode.ChildNodes[1].ChildNodes[0].ChildNodes[0].ChildNodes[0].ChildNodes[0].Value + ">" + Environment.NewLine;


                    // The product is added after its serials, whatever its quantity.
                    colProductos.Add(producto);
                }
            }

            return strRetorno;
        }


        /// <summary>
        /// Returns true only when the header procedure reports Error 0 and every detail statement
        /// has run. On a database error or exception it returns false and sets B2B_Error. Failures
        /// while reading the XML, before the try block, propagate to the caller.
        /// </summary>
        public bool b2b_3b18()
        {

            #region VARIABLES

            bool lbo_Retorno = false;
            
            string DeclarationLocationAddressLine1 = "";
            string AddressLine1 = "";
            string AddressLine2 = "";
            string BusinessDocument_Identifier = "";
            string ReferenceDocument_Identifier = "";
            string ShipmentTrackingIdentifier = "";
            string TransportEventGrossWeight_Value = "";
            string Incoterms = "";
            // Exchange rate and currency are fixed here and are not read from the file.
            string ExchangeRate = "1";
            string CurrencyCode = "USD";
            string TransportEventTransportNote = "";
            string Ship_To_Name = "";
            string Ship_To = "";
            string Bill_To = "";
            string Ship_From_City = "";
            string Ship_To_City = "";
            string Bill_To_City = "";
            string Ship_From_Country = "";
            string Ship_To_Country = "";
            string Bill_To_Country = "";
            string CountryOfUltimateDestination = "";
            string freightforwarder = "";
            string AddressLine3 = "";
            string AddressLine3BILLTO = "";
            string AddressLine3SHIPTO = "";            
            // Both dates come from the current clock, not from the file.
            string ShipDate = string.Format("{0:yyyMMdd}", DateTime.Now);
            string SalesOrderDate = string.Format("{0:yyyMMdd}", DateTime.Now);
            string TotalValue = "";
            string PesoTotal = "";
            string HouseWaybill = "";
            string TransactionCode = "";
            string ChargeCode = "";
            string Quantity_Boxes = "";
            
            #endregion

            #region OBTENGO DATOS DEL ARCHIVO XML 

            // Create an XPathNavigator for each document.
            XPathDocument myXPathDoc = new XPathDocument(Archivo);
            // The namespace manager shares the navigator's name table; XPath matches on the URIs,
            // so the prefixes registered below need not match those used in the file.
            XPathNavigator myXPathNav = myXPathDoc.CreateNavigator();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(myXPathNav.NameTable);
            nsmgr.AddNamespace("sha", "urn:rosettanet:specification:domain:Shared:xsd:schema:01.17");
            nsmgr.AddNamespace("dfpt", "urn:rosettanet:specification:domain:Logistics:FreightPaymentTerms:xsd:codelist:01.03");
            nsmgr.AddNamespace("uc", "urn:rosettanet:specification:universal:Country:xsd:codelist:01.02");
            nsmgr.AddNamespace("drl", "urn:rosettanet:specification:domain:Logistics:RouteLocation:xsd:codelist:01.03");
            nsmgr.AddNamespace("tns", "urn:rosettanet:specification:interchange:ShippingDocumentationNotification:xsd:schema:02.07");
            nsmgr.AddNamespace("dcst", "urn:rosettanet:specification:domain:Logistics:CustomsType:xsd:codelist:01.03");
            nsmgr.AddNamespace("dtrt", "urn:rosettanet:specification:domain:Logistics:TrackingReferenceType:xsd:codelist:01.06");
            nsmgr.AddNamespace("ssdh", "urn:rosettanet:specification:system:StandardDocumentHeader:xsd:schema:01.23");
            nsmgr.AddNamespace("uci", "urn:rosettanet:specification:universal:ContactInformation:xsd:schema:01.04");
            nsmgr.AddNamespace("updi", "urn:rosettanet:specification:universal:ProductIdentification:xsd:schema:01.04");
            nsmgr.AddNamespace("upi", "urn:rosettanet:specification:universal:PartnerIdentification:xsd:schema:01.16");
            nsmgr.AddNamespace("ucs", "urn:rosettanet:specification:universal:CountrySubdivision:xsd:codelist:01.02");
            nsmgr.AddNamespace("uuom", "urn:rosettanet:specification:universal:UnitOfMeasure:xsd:codelist:01.04");
            nsmgr.AddNamespace("ulc", "urn:rosettanet:specification:universal:Locations:xsd:schema:01.04");
            nsmgr.AddNamespace("dic", "urn:rosettanet:specification:domain:Logistics:Incoterms:xsd:codelist:01.03");
            nsmgr.AddNamespace("udt", "urn:rosettanet:specification:universal:DataType:xsd:schema:01.04");
            nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            nsmgr.AddNamespace("upri", "urn:rosettanet:specification:universal:ProcessRoleIdentifier:xsd:codelist:01.11");
            nsmgr.AddNamespace("dsd", "urn:rosettanet:specification:domain:Logistics:ShippingDocument:xsd:codelist:01.02");
            nsmgr.AddNamespace("udct", "urn:rosettanet:specification:universal:DocumentType:xsd:codelist:01.13");
            nsmgr.AddNamespace("upd", "urn:rosettanet:specification:universal:PhysicalDimension:xsd:schema:01.07");
            nsmgr.AddNamespace("pfx24", "http://www.tibco.com/xmlns/ae2xsd/2002/05/ae/ADB/OTMflex");
            nsmgr.AddNamespace("udc", "urn:rosettanet:specification:universal:Document:xsd:schema:01.12");
            nsmgr.AddNamespace("rat", "urn:rosettanet:specification:domain:Shared:AmountType:xsd:codelist:01.03");
            nsmgr.AddNamespace("dat", "urn:rosettanet:specification:domain:Procurement:ActionType:xsd:codelist:01.04");
            nsmgr.AddNamespace("dl", "urn:rosettanet:specification:domain:Logistics:xsd:schema:02.22");
            nsmgr.AddNamespace("dlc", "urn:rosettanet:specification:domain:Logistics:Incoterms:xsd:codelist:01.03");
            nsmgr.AddNamespace("dsm", "urn:rosettanet:specification:domain:Logistics:ShipmentMode:xsd:codelist:01.05");
            nsmgr.AddNamespace("ume", "urn:rosettanet:specification:universal:MonetaryExpression:xsd:schema:01.06");
            nsmgr.AddNamespace("dpts", "urn:rosettanet:specification:domain:Procurement:PaymentTerms:xsd:codelist:01.04");
            nsmgr.AddNamespace("rssl", "urn:rosettanet:specification:domain:Shared:ShippingServiceLevel:xsd:codelist:01.01");
            nsmgr.AddNamespace("ucr", "urn:rosettanet:specification:universal:Currency:xsd:codelist:01.03");
            nsmgr.AddNamespace("dp", "urn:rosettanet:specification:domain:Procurement:xsd:schema:02.28");
            nsmgr.AddNamespace("dsh", "urn:rosettanet:specification:domain:Procurement:SpecialHandling:xsd:codelist:01.04");
            nsmgr.AddNamespace("dsdc", "urn:rosettanet:specification:domain:Logistics:ShipDateCode:xsd:codelist:01.03");


            //ShipTo
            Ship_To_Name = myXPathNav.SelectSingleNode("//upi:PartnerDescription/upi:FullPartner/uci:ContactInformation/uci:Contact", nsmgr).Value;
            // Each of these paths must match: SelectSingleNode returns null when nothing matches,
            // and reading Value then throws before the try block. Value is the concatenated text
            // of the matched element. Ship_To_Name, AddressLine1 and AddressLine2 may be
            // overwritten by the address loop below.
            AddressLine1 = myXPathNav.SelectSingleNode("//upi:PartnerDescription/upi:FullPartner/ulc:PhysicalAddress/ulc:AddressLine1", nsmgr).Value;
            // A path starting with // returns the first match in document order anywhere in the
            // file, so this takes the first udc:Identifier, wherever it appears.
            BusinessDocument_Identifier = myXPathNav.SelectSingleNode("//udc:Identifier", nsmgr).Value ;
            ReferenceDocument_Identifier = myXPathNav.SelectSingleNode("//udc:BusinessDocumentReference/udc:Identifier", nsmgr).Value;
            ShipmentTrackingIdentifier = myXPathNav.SelectSingleNode("//dl:TrackingReference/dl:ShipmentTrackingIdentifier", nsmgr).Value;
            TransportEventGrossWeight_Value = myXPathNav.SelectSingleNode("//dl:MassPhysicalDimension/upd:Weight/upd:Value", nsmgr).Value;
            // The total weight sent to the procedure is the same node as the gross weight.
            PesoTotal = myXPathNav.SelectSingleNode("//dl:MassPhysicalDimension/upd:Weight/upd:Value", nsmgr).Value;
            Incoterms = myXPathNav.SelectSingleNode("//dic:Incoterms", nsmgr).Value;
            TransportEventTransportNote = myXPathNav.SelectSingleNode("//dl:Instructions/dl:Notes", nsmgr).Value;
            AddressLine2 = myXPathNav.SelectSingleNode("//ulc:PhysicalAddress/ulc:AddressLine3", nsmgr).Value;
            TotalValue = myXPathNav.SelectSingleNode("//dl:FreightValuation/dl:DeclaredValue/ume:FinancialAmount/ume:Amount", nsmgr).Value;
            #endregion
            
            #region ITERADORES
            // Reset here before the address loop and Proc_3b18Det append to it.
            Depura = "";

            // Only the first FullPartner pass does any work, because GeneralNode is incremented at
            // the end of that pass.
            XPathNodeIterator itera = myXPathNav.Select("//upi:PartnerDescription/upi:FullPartner", nsmgr);
            int GeneralNode = 1;
            int ContextNode = 1;
            foreach (XPathNavigator node in itera)
            {
                if (GeneralNode == 1)
                {
                    // The // path searches the whole document, not just this partner, so a single
                    // pass visits every PhysicalAddress in document order. ContextNode numbers
                    // them: 1 fills ship-from values, 2 ship-to and 3 bill-to; any further address
                    // is only traced.
                    XPathNodeIterator itera2 = node.Select("//ulc:PhysicalAddress", nsmgr);

                    foreach (XPathNavigator node2 in itera2)
                    {
                        // Addresses without children are skipped and do not advance ContextNode,
                        // so they do not shift the ship-from, ship-to and bill-to numbering.
                        if (node2.MoveToFirstChild())
                        {
                            // Name is the qualified name as written in the file, so the
                            // comparisons below only match when the file uses the ulc and uc
                            // prefixes exactly.
                            Depura += node2.Name + "<" + node2.Value + ">" + System.Environment.NewLine;

                            switch (ContextNode)
                            {
                                case 2:
                                    if (node2.Name == "ulc:AddressLine1")
                                    {
                                        // Replaces the contact read earlier with the first address
                                        // line of the second address.
                                        Ship_To_Name = node2.Value;
                                    }
                                    break;

                                case 3:
                                    if (node2.Name == "ulc:AddressLine1")
                                    {
                                        // The third address's first line becomes AddressLine1,
                                        // which is sent as the bill-to value.
                                        AddressLine1 = node2.Value;
                                    }
                                    break;
                                case 1:
                                    if (node2.Name == "ulc:AddressLine1")
                                    {
                                        DeclarationLocationAddressLine1 = node2.Value;
                                    }
                                    break;

                            }


                            // The first child is handled by the switch above; this loop walks the
                            // remaining siblings of the same address.
                            while (node2.MoveToNext())
                            {

                                Depura += node2.Name + "<" + node2.Value + ">" + System.Environment.NewLine;

                                switch (ContextNode)
                                {
                                    case 2:
                                        if (node2.Name == "ulc:AddressLine2")
                                        {
                                            Ship_To = node2.Value;
                                        }
                                        if (node2.Name == "ulc:AddressLine3")
                                        {
                                            AddressLine3SHIPTO = node2.Value;
                                        }
                                        if (node2.Name == "uc:Country")
                                        {
                                            Ship_To_Country = node2.Value;
                                        }
                                        if (node2.Name == "ulc:CityName")
                                        {
                                            Ship_To_City = node2.Value;
                                        }
                                        break;

                                    case 3:
                                        if (node2.Name == "ulc:AddressLine1")
                                        {
                                            AddressLine1 = node2.Value;
                                        }
                                        if (node2.Name == "ulc:AddressLine2")
                                        {
                                            // Appends instead of assigning, so several
                                            // AddressLine2 elements in the bill-to address are
                                            // joined with no separator.
                                            Bill_To += node2.Value;
                                        }
                                        if (node2.Name == "ulc:AddressLine3")
                                        {
                                            AddressLine3BILLTO = node2.Value;
                                        }
                                        if (node2.Name == "uc:Country")
                                        {
                                            Bill_To_Country = node2.Value;
                                        }
                                        if (node2.Name == "ulc:CityName")
                                        {
                                            Bill_To_City = node2.Value;
                                        }
                                        
                                        break;
                                    case 1:
                                        if (node2.Name == "ulc:AddressLine1")
                                        {
                                            DeclarationLocationAddressLine1 = node2.Value;
                                        }
                                        if (node2.Name == "ulc:AddressLine2")
                                        {
                                            // Overwrites the AddressLine3 value read earlier with
                                            // this address's second line; it is sent as the
                                            // ship-from address.
                                            AddressLine2 = node2.Value;
                                        }
                                        if (node2.Name == "ulc:AddressLine3")
                                        {
                                            AddressLine3 = node2.Value;
                                        }
                                        if (node2.Name == "uc:Country")
                                        {
                                            Ship_From_Country = node2.Value;
                                        }
                                        if (node2.Name == "ulc:CityName")
                                        {
                                            Ship_From_City = node2.Value;
                                        }
                                        break;

                                }
                            }

                            // Advances only after an address with children has been fully walked.
                            ContextNode++;
                        }
                    }
                    GeneralNode++;
                }

            }
          #endregion

            #region INSERTAR CABECERO B2B_3B18
         
            // Clearing both collections keeps repeated calls on one instance from carrying over
            // items; the detail parse runs before the header insert and outside the try, so a bad
            // line item stops the call before anything is written.
            oProducto = new Productos();
            colProductos.Clear();
            ocSeries.Clear();
            Proc_3b18Det(ref oProducto, ref colProductos);



            oPers.DataBase = "FH_CALRANEX";
           

            // The header statement is built as text: string values pass through SqlTexto and are
            // quoted, while the dates, exchange rate, currency and box count are inserted as they
            // are. ShipFrom, ShipTo and BillTo receive the first lines of the first, second and
            // third addresses.
            oPers.Sentencia = "exec sp_FHL_3b18Cab @C3B18_ShipFrom ='" + SqlTexto(DeclarationLocationAddressLine1) + "'" +
              ",@C3B18_ShipTo='" + SqlTexto(Ship_To_Name) + "'" +
              ",@C3B18_BillTo ='" + SqlTexto(AddressLine1) + "'," +
              " @C3B18_ShipmentNo ='" + SqlTexto(BusinessDocument_Identifier) + "'" +
              ",@C3B18_SalesOrderNumber='" + SqlTexto(ReferenceDocument_Identifier) + "'" +
              ",@C3B18_ShipDate ='" + ShipDate + "'," +
              " @C3B18_SalesOrderDate='" + SalesOrderDate + "'" +
              ",@C3B18_WayBill='" + SqlTexto(ShipmentTrackingIdentifier) + "'" +
              ",@C3B18_Quantity_Boxes='" + Quantity_Boxes + "'," +
              " @C3B18_SCAC_Code_for_the_Carrier ='',@C3B18_Weight_Value='" + SqlTexto(TransportEventGrossWeight_Value) + "'," +
              " @C3B18_Incoterms='" + SqlTexto(Incoterms) + "'" +
              ",@C3B18_ExchangeRate='" + ExchangeRate + "'" +
              ",@C3B18_Related_Party_to_Transaction=''," +

              " @C3B18_Tax_ID=''" +
              ",@C3B18_Destination_Control_Statement=''," +
              " @C3B18_Items_Footer ='',@C3B18_Currency_Code='" + CurrencyCode + "'" +
              ",@C3B18_Shipping_Via=''," +
              " @C3B18_Instructions='" + SqlTexto(TransportEventTransportNote) + "'" +
              ",@C3B18_ShipFromAddress='" + SqlTexto(AddressLine2) + "'," +
              " @C3B18_ShipToAddress='" + SqlTexto(Ship_To) + "'" +
              ",@C3B18_BillToAddress='" + SqlTexto(Bill_To) + "'" + 
              ",@C3B18_ShipFromCity='" + SqlTexto(Ship_From_City) + "'," +
              " @C3B18_ShipToCity='" + SqlTexto(Ship_To_City) + "'" +
              ",@C3B18_BillToCity='" + SqlTexto(Bill_To_City) + "'" +
              ",@C3B18_ShipFromCountry='" + SqlTexto(Ship_From_Country) + "'," +
              " @C3B18_ShipToCountry='" + SqlTexto(Ship_To_Country) + "'" +
              ",@C3B18_BillToCountry='" + SqlTexto(Bill_To_Country) + "'," +
              " @C3B18_CountryOfUltimateDestination ='" + SqlTexto(CountryOfUltimateDestination) + "'" +
              ",@C3B18_freightforwarder='" + SqlTexto(freightforwarder) + "'," +
              " @C3B18_ShipFrom2='" + SqlTexto(AddressLine3) + "'" +
              ",@C3B18_ShipTo2='" + SqlTexto(AddressLine3SHIPTO) + "'" +
              ",@C3B18_BillTo2='" + SqlTexto(AddressLine3BILLTO) + "'," +
              " @c3B18_ValorTotalFactura='"+SqlTexto(TotalValue) +"'"+
              ",@C3B18_PesoTotal='" + SqlTexto(PesoTotal) + "'" +
              ",@C3B18_HouseWaybill='" + SqlTexto(HouseWaybill) + "'," +
              " @C3B18_TRansactionCode='" + SqlTexto(TransactionCode) + "'" +
              ",@C3B18_ChargeCode='" + SqlTexto(ChargeCode) + "'" +
              ",@C3B18_archivo='" + SqlTexto(this.Archivo) + "'," + 
              " @c3B18_Origen ='B2B'," +
              "@C3B18_Respuesta_gwlss=''";



            // Only the database calls and the parsing of their results are inside this block.
            try
            {
                DataSet oDts = new DataSet();
                // The first row of the first returned table must have Error, Descripcion and, on
                // success, ID_B2B_3B18_Cab columns.
                oPers.GetData(ref oDts);

                // A nonzero Error code makes the call return false with the procedure's
                // description, and no detail rows are written.
                if (int.Parse(oDts.Tables[0].Rows[0]["Error"].ToString()) != 0)
                {
                    lbo_Retorno = false;
                    B2B_Error = oDts.Tables[0].Rows[0]["Descripcion"].ToString().Trim();
                }
                else
                {
                    ID_B2B_3B18_Cab = long.Parse(oDts.Tables[0].Rows[0]["ID_B2B_3B18_Cab"].ToString().Trim());


                    // For each product, the inner loop scans every serial and keeps those with the
                    // same Renglon. For example, products on lines "1" (quantity 2) and "2"
                    // (quantity 1) give three serials and three detail calls. Two products sharing
                    // a line number would each receive the serials of both.
                    foreach (Productos productos in colProductos)
                    {

                        foreach (SerialProduct series in ocSeries)
                        {
                            if (series.Renglon != productos.Renglon)
                            {
                                continue;
                            }

                            // Each detail statement repeats the product's description, origin
                            // country, item id and quantity for every serial it holds.
                            oPers.Sentencia = "exec sp_FHL_3b18Det @ID_B2B_3B18_Cab =" + ID_B2B_3B18_Cab.ToString() +
                                             ",@D3B18_Product_Description ='" + SqlTexto(productos.Descripcion) + "'" +
                                              ",@D3B18_Serial_Number='" + SqlTexto(series.NumerodeSerie) + "'" +
                                              ",";

                            // Total_Amount_per_Line and Unit_Price both receive series.Valor.
                            oPers.Sentencia = oPers.Sentencia + "@D3B18_Country_Of_Origin='" + SqlTexto(productos.PaisOrigen) + "'" +
                                              " ,@D3B18_Item_ID='" + SqlTexto(productos.Claveproducto) + "'" +
                                              ",@D3B18_Total_Amount_per_Line ='" + SqlTexto(series.Valor) + "'" +
                                              ",@D3B18_Quantity='" + SqlTexto(productos.CantidadComercial) + "',";

                            oPers.Sentencia = oPers.Sentencia + "@D3B18_Line_Number='" + SqlTexto(series.Renglon) + "'" +
                                              ",@D3B18_License_Exception ='',@D3b18_ECCN ='',@D3B18_HTS_Code='" + SqlTexto(productos.FraccionHts) + "'" +
                                              ",@D3B18_HTS_Description =''";

                            oPers.Sentencia = oPers.Sentencia + ",@D3B18_Unit_Price ='" + SqlTexto(series.Valor) + "',@D3B18_Instructions =''";
                            // Details run one at a time; if one fails, the earlier ones are
                            // already executed, and the catch returns false with the exception
                            // text.
                            oPers.SQLExecute();
                        }
                    }

                    lbo_Retorno = true;
                }
            }
            catch (Exception ex)
            {
                // The SYSTEM_ERROR prefix separates exceptions from errors reported by the
                // procedure.
                B2B_Error = "SYSTEM_ERROR:(" + ex.Message + ")";
                lbo_Retorno = false;
            }
            #endregion

            return lbo_Retorno;
        }



        /// <summary>
        /// Describes the children of the first top-level element that has children: for each direct
        /// child it writes its full text and whether it has attributes or children. After the inner
        /// loop the navigator stays on the last child, which has no next sibling, so the outer loop
        /// ends there.
        /// </summary>
        public string recorreXML()
        {
            string strFormCadena = "";
            XPathNavigator nav;
            XPathDocument docNav;



            docNav = new XPathDocument(Archivo);
            nav = docNav.CreateNavigator();


            // Buscar pádres e hijos
            nav.MoveToRoot();
            // From the root this lands on the first top-level node; the NodeType test skips
            // comments and processing instructions.
            nav.MoveToFirstChild();
            do
            {
                if (nav.NodeType == XPathNodeType.Element)
                {
                    if (nav.HasChildren)
                    {

                        nav.MoveToFirstChild();
                        do
                        {
                            strFormCadena = strFormCadena + "La cadena XML para este elemento secundario " + Environment.NewLine;
                            strFormCadena = strFormCadena + "es: " + nav.Value + Environment.NewLine;
                            if (nav.HasAttributes)
                            {
                                strFormCadena += "Este nodo tiene atributos";
                            }
                            if (nav.HasChildren)
                            {
                                strFormCadena = strFormCadena + "Tiene mas datos" + Environment.NewLine;
                            }
                        }
                        while (nav.MoveToNext());

                    }
                }
            }
            while (nav.MoveToNext());

            // Waits for a line from standard input before returning the text.
            Console.ReadLine();

        return strFormCadena;
        }
        #endregion
       

           
        /// <summary>
        /// Writes schema validation messages to the console with their severity; it matches the
        /// signature of the ValidationEventHandler delegate.
        /// </summary>
        private static void ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            switch (e.Severity)
            {
                case XmlSeverityType.Error:
                    Console.WriteLine("Error: {0}", e.Message);
                    break;
                case XmlSeverityType.Warning:
                    Console.WriteLine("Warning {0}", e.Message);
                    break;
            }
        }

        /// <summary>
        /// Trace text built during b2b_3b18: one line per visited address child and several lines
        /// per line item. It is null until the first assignment.
        /// </summary>
        public string Depura
        {
            get
            {
                return m_Depura;
            }
            set
            {
                m_Depura = value;
            }
        }
    }
}
