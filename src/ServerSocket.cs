/*
 * Runs a console TCP server that accepts IPv4 connections on port 10006 and serves each one on a
 * thread-pool thread. Each client gets a ping on connect and another after any received chunk
 * containing CRLF. All received text is echoed to the console, and the connection closes when the
 * client stops sending.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace TCPConsoleServer
{
  class ServerSocket
  {
    static void Main(string[] args)
    {
      ServerSocket server = new ServerSocket();
      server.StartServer();
    }

    Socket serverSocket = null;
    
    private void StartServer()
    {
      Console.WriteLine( "=============" );
      Console.WriteLine("TCP server @ " + IPAddress.Any + ":port 10006" );
      Console.WriteLine("=============" );
      Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      listenSocket.Bind(new IPEndPoint(IPAddress.Any, 10006));
      // A backlog of 8 limits the connections waiting to be accepted; the loop below never exits,
      // so StartServer never returns.
      listenSocket.Listen(8);
      while (true)
      {
        Socket socket = listenSocket.Accept();
        // Handing the socket to the pool frees Accept for the next client; the worker then owns
        // the socket and closes it.
        ThreadPool.QueueUserWorkItem(ProcessConnection, socket);
      }
    }

    private void ProcessConnection(object o)
    {
      Socket socket = (Socket)o;
      byte[] buffer = new byte[1024];
      byte[] ping = Encoding.ASCII.GetBytes("Ping From Server");
      try
      {
        String clientEndPoint = socket.RemoteEndPoint.ToString();
        Console.WriteLine("Got a Client from {0}", clientEndPoint);
        socket.Send(ping);
        Console.WriteLine("Send Ping to {0}", clientEndPoint);
        int received = 0;
        do
        {
          // Receive blocks until data arrives and returns at most 1024 bytes, so a longer message
          // comes in several chunks; a result of 0 means the peer closed its side, which ends the
          // loop.
          received = socket.Receive(buffer, 1024, SocketFlags.None);
          if (received > 0)
          {
            Console.WriteLine("\r\nReceived from {0}", clientEndPoint);
            String msg = Encoding.ASCII.GetString(buffer, 0, received);
            Console.Write(msg);
            if (msg.IndexOf("\r\n") >= 0)
              socket.Send(ping);
          }
        }
        while (received > 0);
        Console.WriteLine();
      }
      catch (SocketException e)
      {
        // A reset by the peer is treated as an ordinary disconnect and not printed.
        if (e.SocketErrorCode != SocketError.ConnectionReset) // connection dropped
          Console.WriteLine("\r\nException Code: {0} : {1}", e.ErrorCode, e.Message);
      }
      catch (IOException e)
      {
        Console.WriteLine(e.Message);
      }
      finally
      {
        // Shutdown is only attempted while still connected, but Close releases the socket on every
        // path, including after an exception.
        if (socket.Connected)
          socket.Shutdown(SocketShutdown.Both);
        socket.Close();
      }
    }

    private void ShutdownServer()
    {
      if (serverSocket.Connected)
      {
        serverSocket.Shutdown(SocketShutdown.Both);
        serverSocket.Disconnect(true);
      }
    }
  }
}
