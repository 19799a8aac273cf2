/*
 * Runs the SQL text held in Sentencia against SQL Server and returns either a single integer or a
 * DataSet. The connection string is looked up in the application configuration by the DataBase
 * name. GetData and InicializaTransaccion use the "Docufy" entry instead when EsDocufy is set.
 * Each call either opens and disposes its own connection, or, once InicializaTransaccion has
 * succeeded, runs on the connection and transaction kept in fields. On that shared path every
 * SQLExecute or parameterless GetData call ends by calling TerminaTransaccion, so
 * TerminaOkTransaccion or DeshacerTransaccion must be set before the statement that should finish
 * the transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;  // Referencia a base sql
using System.Diagnostics;
using System.Configuration;

/// <summary>
/// Clase de acceso a datos que ejecuta sentencias SQL
/// contra la base de datos configurada.
/// </summary>
public class DataAccess
{
    /// <summary>
    /// m_oTran and lConeccion are set only by InicializaTransaccion and are used by the
    /// parameterless SQLExecute and GetData while TransaccionIniciada is true.
    /// </summary>
    private SqlTransaction  m_oTran = null;
    private SqlConnection lConeccion = null;
    private string connectionString = "";   
    private string m_Sentencia = "", m_DataBase = "FH_Renvevel";
    private bool lbo_EsDocufy = false;
    private bool m_IniciaTransaccion = false;
    private bool m_DeshacerTransaccion = false;
    private bool m_TerminarOkTransaccion = false;
    /// <summary>
    /// Chooses between the shared-transaction path and a fresh connection per call; it is cleared
    /// only after TerminaTransaccion commits or rolls back.
    /// </summary>
    private bool TransaccionIniciada = false;

    /// <summary>
    /// variables publics
    /// </summary>
    public static string urlInicioSesion = "";
 

    public DataAccess()
    {
      
    }      

    /// <summary>
    /// Runs on a connection and transaction owned by the caller, so the connection must already be
    /// open and is neither opened nor closed here.
    /// </summary>
    public int SQLExecute(SqlConnection osqlCon, SqlTransaction oTran)
    {                     

        Object oScalar = null;

        using (SqlCommand l_cmd = new SqlCommand(this.Sentencia, osqlCon, oTran))
        {
            l_cmd.CommandTimeout = 90000;
            l_cmd.CommandType = CommandType.Text;

            oScalar = l_cmd.ExecuteScalar();
        }
      

        // The first column of the first row is converted; no rows gives null, which
        // Convert.ToInt32 turns into 0.
        return Convert.ToInt32(oScalar);
    }

    public int SQLExecute()
    {
        // The statement joins the open transaction, and the transaction may then be committed or
        // rolled back right after it, depending on the flags.
        if (TransaccionIniciada)
        {
            int l_Resultado = SQLExecute(lConeccion, m_oTran);
            TerminaTransaccion();
            return l_Resultado;
        }

        // ConnectionStrings returns null for an unknown name, so a DataBase value with no matching
        // entry fails here with a NullReferenceException.
        connectionString = System.Configuration.ConfigurationManager.ConnectionStrings[this.DataBase].ConnectionString;

        Object oScalar = null;

        using (SqlConnection l_Conn = new SqlConnection(connectionString))
        {
            l_Conn.Open();
            // The same DataBase value serves both as the configuration key and as the database
            // selected on the connection.
            l_Conn.ChangeDatabase(this.DataBase);

            using (SqlCommand l_cmd = new SqlCommand(this.Sentencia, l_Conn))
            {
                l_cmd.CommandTimeout = 90000;
                l_cmd.CommandType = CommandType.Text;

                oScalar = l_cmd.ExecuteScalar();
            }

            l_Conn.Close();
        }

        return Convert.ToInt32(oScalar);
    }

    /// <summary>
    /// The caller's DataSet is replaced, not filled, with a new DataSet holding one table per
    /// result set.
    /// </summary>
    public void GetData(ref DataSet Info)
    {           
        if (TransaccionIniciada)
        {
            Info = GetData(lConeccion, m_oTran);
            TerminaTransaccion();
            return;
        }

        connectionString = System.Configuration.ConfigurationManager.ConnectionStrings[this.DataBase].ConnectionString;
        DataSet DSAux = new DataSet();

        // Only the connection string changes; ChangeDatabase below still selects the database
        // named by DataBase.
        if (this.EsDocufy)
            connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["Docufy"].ConnectionString;

        Debug.Print(Sentencia);

        using (SqlConnection l_Conn = new SqlConnection(connectionString))
        {
            using (SqlCommand l_cmd = new SqlCommand(Sentencia, l_Conn))
            {
                l_Conn.Open();
                l_Conn.ChangeDatabase(this.DataBase);
                
                l_cmd.CommandTimeout = 90000;

                SqlDataAdapter l_DataAdapter = new SqlDataAdapter();

                l_cmd.CommandType = CommandType.Text;
                l_cmd.CommandText = this.Sentencia;
                l_DataAdapter.SelectCommand = l_cmd;

                l_DataAdapter.Fill(DSAux);
            }

            l_Conn.Close();
        }

        Info = DSAux;

    }

    /// <summary>
    /// SqlDataAdapter.Fill opens a closed connection and closes it again afterwards, but leaves an
    /// already open connection open.
    /// </summary>
    public DataSet GetData(IDbConnection osqlCon, IDbTransaction oTran)
        {            

            IDbCommand lo_Comando = new SqlCommand();

            lo_Comando.CommandText = Sentencia;
            lo_Comando.CommandTimeout = 9000;
            lo_Comando.Connection = osqlCon;
            lo_Comando.Transaction = oTran;

            IDbDataAdapter ldo_DataAdapter = new SqlDataAdapter();
            ldo_DataAdapter.SelectCommand = lo_Comando;

            DataSet fo_Ds = new DataSet();
            ldo_DataAdapter.Fill(fo_Ds);
           
            return fo_Ds;
        }

     public DataSet GetData(IDbConnection osqlCon)
        {         
            IDbCommand lo_Comando = new SqlCommand();

            lo_Comando.CommandText = Sentencia;
            lo_Comando.CommandTimeout = 9000;
            lo_Comando.Connection = osqlCon;
        
            IDbDataAdapter ldo_DataAdapter = new SqlDataAdapter();
            ldo_DataAdapter.SelectCommand = lo_Comando;

            DataSet fo_Ds = new DataSet();
            ldo_DataAdapter.Fill(fo_Ds);
         
            return fo_Ds;
        }

    /// <summary>
    /// Returns false and does nothing unless IniciarTransaccion was set beforehand. On success the
    /// connection stays open until TerminaTransaccion commits or rolls back.
    /// </summary>
    public bool InicializaTransaccion()
    {
        bool lbo_Resultado = false;

        if (IniciarTransaccion)
        {
            connectionString = System.Configuration.ConfigurationManager.ConnectionStrings[this.DataBase].ConnectionString;

            if (this.EsDocufy)
                connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["Docufy"].ConnectionString;

            Debug.Print(Sentencia);

            lConeccion = new SqlConnection(connectionString);
            lConeccion.Open();
            lConeccion.ChangeDatabase(this.DataBase);
            m_oTran = lConeccion.BeginTransaction();
            TransaccionIniciada = true;
            lbo_Resultado = true;
        }

        return lbo_Resultado;
    }

    /// <summary>
    /// Tras cada sentencia de la transaccion: TerminaOkTransaccion la confirma y DeshacerTransaccion
    /// la deshace; en ambos casos cierra la conexion.
    /// </summary>
    private void TerminaTransaccion()
    {
        // Commit takes precedence when both flags are set. Neither flag is reset here, so they
        // keep applying to any later transaction on this instance.
        if (TerminaOkTransaccion)
        {
            m_oTran.Commit();
        }
        else if (DeshacerTransaccion)
        {
            m_oTran.Rollback();
        }
        else
        {
            // With neither flag set, the transaction and connection stay open and the next
            // statement runs inside the same transaction.
            return;
        }

        lConeccion.Close();
        TransaccionIniciada = false;
    }

    #region Propiedades

    public bool IniciarTransaccion
    {
        get { return m_IniciaTransaccion; }
        set { m_IniciaTransaccion = value; }
    }

    public bool DeshacerTransaccion
    {
        get { return m_DeshacerTransaccion; }
        set { m_DeshacerTransaccion = value; }
    }

    public bool TerminaOkTransaccion
    {
        get { return m_TerminarOkTransaccion; }
        set { m_TerminarOkTransaccion = value; }
    }

    public bool EsDocufy
    {
        get { return lbo_EsDocufy; }
        set { lbo_EsDocufy = value; }
    }

    public string Sentencia
    {
        get { return m_Sentencia; }
        set { m_Sentencia = value; }
    }

    public string DataBase
    {
        get { return m_DataBase; }
        set { m_DataBase = value; }
    }      
    #endregion

}
