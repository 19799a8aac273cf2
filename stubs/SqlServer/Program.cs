// Stand-in for Microsoft SQL Server, which cannot run on these machines. It is not SQL Server: a
// small TDS 7.4 server on 127.0.0.1:1433 that answers the part of the protocol that
// System.Data.SqlClient sends for this project, and runs each batch on the local PostgreSQL.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIn.SqlServer
{
    /// <summary>
    /// Escucha en 127.0.0.1:1433 y atiende a cada cliente TDS en su propio hilo.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            TcpListener lo_Escucha = new TcpListener(IPAddress.Loopback, 1433);
            lo_Escucha.Start();
            Console.WriteLine("SQL Server stand-in escuchando en 127.0.0.1:1433");

            while (true)
            {
                TcpClient lo_Cliente = lo_Escucha.AcceptTcpClient();
                Thread lo_Hilo = new Thread(() => new SesionTds(lo_Cliente).Atiende());
                lo_Hilo.IsBackground = true;
                lo_Hilo.Start();
            }
        }
    }
}
