/*
 * Integration tests that decode copies of the 3b18.xml sample and check what lands in B2B_3B18_Cab
 * and B2B_3B18_Det, read back through DataAccess. Each decoding test gives its copy a fresh
 * shipment number, because a shipment already stored is rejected, as the last test shows. Stored
 * rows are then found by that number or by the header ID. The element-walk test reads the sample
 * as is.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using MiviTec.B2B.Decodificador;

namespace MiviTec.B2B.Decodificador.Tests
{
    /// <summary>
    /// Pruebas de b2b_Decodifica sobre la muestra samples/3b18.xml.
    /// </summary>
    public class b2b_DecodificaTests
    {
        #region PRUEBAS

        [Fact]
        public void recorreXML_DescribeLosElementosDelDocumento()
        {
            // Standard input is set to one empty line, so any console read during the walk returns
            // at once instead of waiting on the terminal.
            Console.SetIn(new StringReader(Environment.NewLine));
            b2b_Decodifica lo_Decodifica = new b2b_Decodifica();
            lo_Decodifica.Archivo = "3b18.xml";

            string l_Texto = lo_Decodifica.recorreXML();

            Assert.StartsWith("La cadena XML para este elemento secundario " + Environment.NewLine + "es: EMB-2026-0418" + Environment.NewLine + "Tiene mas datos", l_Texto);
            Assert.Contains("es: Agencia Aduanal del NorteSO-77810", l_Texto);
            Assert.EndsWith("PS-9011MX" + Environment.NewLine + "Tiene mas datos" + Environment.NewLine, l_Texto);
        }

        [Fact]
        public void b2b_3b18_GuardaCabeceroYUnDetallePorPieza()
        {
            string l_Embarque = "EMB-" + Guid.NewGuid().ToString("N");
            string l_Archivo = CopiaMuestra(l_Embarque);

            // The decode runs through Program.Main, so exit code 0 means b2b_3b18 returned true.
            Assert.Equal(0, Program.Main(new[] { l_Archivo }));

            DataRow lo_Cabecero = Cabeceros(l_Embarque).Single();
            Assert.Equal(new[] { "Redes del Pacifico Inc", "Ensambles de Baja SA de CV", "Grupo Ensambles SA de CV", "SO-77810", "1Z999AA10123456784", "18.5", "18.5", "FCA", "Manejar con cuidado", "San Diego", "US", "Tijuana", "MX", "Guadalajara", "MX", "2650.00", l_Archivo },
                new[] { "C3B18_ShipFrom", "C3B18_ShipTo", "C3B18_BillTo", "C3B18_SalesOrderNumber", "C3B18_WayBill", "C3B18_Weight_Value", "C3B18_PesoTotal", "C3B18_Incoterms", "C3B18_Instructions", "C3B18_ShipFromCity", "C3B18_ShipFromCountry", "C3B18_ShipToCity", "C3B18_ShipToCountry", "C3B18_BillToCity", "C3B18_BillToCountry", "C3B18_ValorTotalFactura", "C3B18_Archivo" }.Select(c => lo_Cabecero[c].ToString()));

            string[] l_Detalles = Detalles(lo_Cabecero["ID_B2B_3B18_Cab"].ToString());
            Assert.Equal(new[]
            {
                "Router industrial|RT220-0001|CN|RT-220|2|1|2400.00",
                "Router industrial|RT220-0002|CN|RT-220|2|1|2400.00",
                "Fuente de poder||MX|PS-90|1|2|250.00",
            }, l_Detalles);
        }

        [Fact]
        public void b2b_3b18_RechazaUnEmbarqueYaRegistradoYSigueConOtroArchivo()
        {
            string l_Embarque = "EMB-" + Guid.NewGuid().ToString("N");
            string l_Archivo = CopiaMuestra(l_Embarque);
            Assert.Equal(0, Program.Main(new[] { l_Archivo }));
            string l_Id = Cabeceros(l_Embarque).Single()["ID_B2B_3B18_Cab"].ToString();

            b2b_Decodifica lo_Decodifica = new b2b_Decodifica();
            lo_Decodifica.Archivo = l_Archivo;

            // Decoding the same file again must fail with that message and write nothing, leaving
            // one header and its three details.
            Assert.False(lo_Decodifica.b2b_3b18());
            Assert.Equal("El embarque " + l_Embarque + " ya fue registrado", lo_Decodifica.B2B_Error);
            Assert.Single(Cabeceros(l_Embarque));
            Assert.Equal(3, Detalles(l_Id).Length);

            string l_Otro = "EMB-" + Guid.NewGuid().ToString("N");
            // After the failure, the same object must decode a new file normally.
            lo_Decodifica.Archivo = CopiaMuestra(l_Otro);
            Assert.True(lo_Decodifica.b2b_3b18());
            Assert.Equal(3, Detalles(Cabeceros(l_Otro).Single()["ID_B2B_3B18_Cab"].ToString()).Length);
        }

        #endregion

        #region AUXILIARES

        private static string CopiaMuestra(string embarque)
        {
            string l_Archivo = Path.Combine(Path.GetTempPath(), embarque + ".xml");
            // Every occurrence of the sample's shipment number is replaced. The temp path returned
            // here is what the header must store in C3B18_Archivo.
            File.WriteAllText(l_Archivo, File.ReadAllText("3b18.xml").Replace("EMB-2026-0418", embarque));
            return l_Archivo;
        }

        private static DataTable Consulta(string sentencia)
        {
            DataSet lo_Ds = null;
            DataAccessTests.Datos(sentencia).GetData(ref lo_Ds);
            return lo_Ds.Tables[0];
        }

        private static DataRow[] Cabeceros(string embarque)
        {
            // The whole table is loaded and filtered in memory by shipment number.
            return Consulta("select * from B2B_3B18_Cab").Select().Where(r => r["C3B18_ShipmentNo"].ToString() == embarque).ToArray();
        }

        private static string[] Detalles(string idCabecero)
        {
            // Ordering by the detail ID keeps the expected order stable. Each row is joined with
            // "|", and DBNull prints as an empty string.
            return Consulta("select * from B2B_3B18_Det order by ID_B2B_3B18_Det").Select()
                .Where(r => r["ID_B2B_3B18_Cab"].ToString() == idCabecero)
                .Select(r => string.Join("|", new[] { "D3B18_Product_Description", "D3B18_Serial_Number", "D3B18_Country_Of_Origin", "D3B18_Item_ID", "D3B18_Quantity", "D3B18_Line_Number", "D3B18_Total_Amount_per_Line" }.Select(c => r[c].ToString())))
                .ToArray();
        }

        #endregion
    }
}
