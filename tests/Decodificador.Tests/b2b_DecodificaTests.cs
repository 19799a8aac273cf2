using System;
using System.IO;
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
            Console.SetIn(new StringReader(Environment.NewLine));
            b2b_Decodifica lo_Decodifica = new b2b_Decodifica();
            lo_Decodifica.Archivo = "3b18.xml";

            string l_Texto = lo_Decodifica.recorreXML();

            Assert.StartsWith("La cadena XML para este elemento secundario " + Environment.NewLine + "es: EMB-2026-0418" + Environment.NewLine + "Tiene mas datos", l_Texto);
            Assert.Contains("es: Agencia Aduanal del NorteSO-77810", l_Texto);
            Assert.EndsWith("PS-9011MX" + Environment.NewLine + "Tiene mas datos" + Environment.NewLine, l_Texto);
        }

        #endregion
    }
}
