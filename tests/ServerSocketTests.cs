/*
 * Runs the built server as a child process for each test and checks it over real TCP connections
 * on port 10006. The constructor starts the process and gathers its standard output into a shared
 * buffer, and Dispose kills it after each test. Tests connect through Connect, exchange ASCII
 * text, and assert on both the bytes received and the server's printed lines via WaitFor.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TCPConsoleServer
{
  // The port is fixed, so the tests stay in one class, which xunit runs one test at a time.
  public class ServerSocketTests : IDisposable
  {
    Process server = new Process();
    StringBuilder output = new StringBuilder();

    public ServerSocketTests()
    {
      server.StartInfo = new ProcessStartInfo("dotnet", "TCPConsoleServer.dll")
      {
        WorkingDirectory = AppContext.BaseDirectory,
        RedirectStandardOutput = true
      };
      // Output lines arrive on another thread, so appends and reads both lock the same builder.
      server.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
      server.Start();
      server.BeginOutputReadLine();
    }

    public void Dispose()
    {
      server.Kill();
      server.WaitForExit();
    }

    string Output
    {
      get { lock (output) return output.ToString(); }
    }

    void WaitFor(string text)
    {
      // Polls up to 100 times at 100 ms, giving a line about ten seconds to appear before the
      // assertion fails.
      for (int i = 0; i < 100 && !Output.Contains(text); i++)
        Thread.Sleep(100);
      Assert.Contains(text, Output);
    }

    TcpClient Connect()
    {
      WaitFor("TCP server @ 0.0.0.0:port 10006");
      // Retries a refused connect every 100 ms; once i reaches 50 the filter is false and the
      // SocketException reaches the test.
      for (int i = 0; ; i++)
      {
        try
        {
          TcpClient client = new TcpClient(AddressFamily.InterNetwork);
          client.Connect("127.0.0.1", 10006);
          client.ReceiveTimeout = 5000;
          return client;
        }
        catch (SocketException) when (i < 50)
        {
          Thread.Sleep(100);
        }
      }
    }

    static string Read(TcpClient client)
    {
      byte[] buffer = new byte[1024];
      // One Read returns whatever has arrived, up to 1024 bytes; the 5 second ReceiveTimeout fails
      // the test if nothing comes.
      return Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer, 0, 1024));
    }

    static void Send(TcpClient client, string text)
    {
      client.GetStream().Write(Encoding.ASCII.GetBytes(text));
    }

    [Fact]
    public void StartsAndAcceptsOnPort10006()
    {
      using TcpClient client = Connect();
      // The client's local endpoint is the remote address the server prints.
      WaitFor("Got a Client from " + client.Client.LocalEndPoint);
    }

    [Fact]
    public void PingsOnConnectAndOnLineEndAndPrintsWhatItReceives()
    {
      using TcpClient client = Connect();
      Assert.Equal("Ping From Server", Read(client));
      Send(client, "abc");
      WaitFor("Received from " + client.Client.LocalEndPoint);
      // Text without a line end must not draw a ping, so after a pause nothing may be waiting.
      Thread.Sleep(500);
      Assert.Equal(0, client.Available);
      Send(client, "def\r\n");
      Assert.Equal("Ping From Server", Read(client));
      WaitFor("abc\nReceived from " + client.Client.LocalEndPoint + "\ndef\n");
    }

    [Fact]
    public void ServesTwoClientsAtOnce()
    {
      using TcpClient first = Connect(), second = Connect();
      Assert.Equal("Ping From Server", Read(first));
      Assert.Equal("Ping From Server", Read(second));
    }

    [Fact]
    public void ResetByClientIsNoErrorAndNextClientIsServed()
    {
      using TcpClient reset = Connect();
      Assert.Equal("Ping From Server", Read(reset));
      // A zero timeout closes with a reset instead of a graceful shutdown.
      reset.Client.Close(0);
      using TcpClient next = Connect();
      Assert.Equal("Ping From Server", Read(next));
      Thread.Sleep(500);
      Assert.DoesNotContain("Exception Code", Output);
    }
  }
}
