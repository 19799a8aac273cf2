/*
 * Integration tests that run DataAccess against the FH_CALRANEX connection string from App.config.
 * They cover a scalar query, filling a DataSet inside a caller's own connection and transaction,
 * and the flags that roll back or commit a transaction after the next statement. The last test
 * checks each outcome through fresh DataAccess objects built by Datos.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace MiviTec.B2B.Decodificador.Tests
{
    /// <summary>
    /// Pruebas de DataAccess sobre FH_CALRANEX con el App.config del programa.
    /// </summary>
    public class DataAccessTests
    {
        #region PRUEBAS

        [Fact]
        public void SQLExecute_DevuelveElEscalarDeLaSentencia()
        {
            DataAccess lo_Datos = Datos("select 6 * 7");

            Assert.Equal(42, lo_Datos.SQLExecute());
        }

        [Fact]
        public void GetData_LlenaElDataSetEnLaConexionYTransaccionDelLlamador()
        {
            using (SqlConnection lo_Conexion = new SqlConnection(ConfigurationManager.ConnectionStrings["FH_CALRANEX"].ConnectionString))
            {
                lo_Conexion.Open();
                SqlTransaction lo_Transaccion = lo_Conexion.BeginTransaction();

                DataSet lo_Ds = Datos("select 'RT-220' as Clave, 2 as Cantidad").GetData(lo_Conexion, lo_Transaccion);

                Assert.Equal("RT-220", lo_Ds.Tables[0].Rows[0]["Clave"]);
                Assert.Equal(2, lo_Ds.Tables[0].Rows[0]["Cantidad"]);
                // The rollback only closes the transaction, since the select wrote nothing.
                lo_Transaccion.Rollback();
            }
        }

        [Fact]
        public void InicializaTransaccion_DeshacerLaDeshaceYTerminaOkLaConfirma()
        {
            DataAccess lo_Datos = Datos("insert into B2B_3B18_Cab (C3B18_ShipmentNo) values ('TRX-DESHACER')");
            lo_Datos.IniciarTransaccion = true;
            Assert.True(lo_Datos.InicializaTransaccion());
            lo_Datos.SQLExecute();
            lo_Datos.DeshacerTransaccion = true;
            lo_Datos.Sentencia = "select count(*) from B2B_3B18_Cab where C3B18_ShipmentNo = 'TRX-DESHACER'";
            Assert.Equal(1, lo_Datos.SQLExecute());
            // The count of 1 above was read inside the transaction. A fresh object is expected to
            // see 0, so the flag set before that count must have rolled back the insert once the
            // statement ran.
            Assert.Equal(0, Datos(lo_Datos.Sentencia).SQLExecute());

            string l_Cuenta = "select count(*) from B2B_3B18_Cab where C3B18_ShipmentNo = 'TRX-CONFIRMA'";
            int l_Antes = Datos(l_Cuenta).SQLExecute();
            lo_Datos = Datos("insert into B2B_3B18_Cab (C3B18_ShipmentNo) values ('TRX-CONFIRMA')");
            lo_Datos.IniciarTransaccion = true;
            lo_Datos.InicializaTransaccion();
            lo_Datos.SQLExecute();
            lo_Datos.TerminaOkTransaccion = true;
            lo_Datos.Sentencia = l_Cuenta;
            DataSet lo_Ds = null;
            lo_Datos.GetData(ref lo_Ds);
            // Assert.Equal compares boxed objects here, so the cell must hold an Int64: a count of
            // 3 stored as Int32 would not equal 3L.
            Assert.Equal(l_Antes + 1L, lo_Ds.Tables[0].Rows[0][0]);
            Assert.Equal(l_Antes + 1, Datos(l_Cuenta).SQLExecute());
        }

        #endregion

        #region AUXILIARES

        /// <summary>
        /// DataBase gets the same name the tests look up in ConnectionStrings. b2b_DecodificaTests
        /// builds its queries through this helper too.
        /// </summary>
        internal static DataAccess Datos(string sentencia)
        {
            DataAccess lo_Datos = new DataAccess();
            lo_Datos.DataBase = "FH_CALRANEX";
            lo_Datos.Sentencia = sentencia;
            return lo_Datos;
        }

        #endregion
    }
}
