/*
 * Runs the built RecvMessage program as a child dotnet process and plays its message server with a
 * TcpListener on loopback, checking both what the program sends and what it prints. Start collects
 * standard output into a shared buffer from the output thread, Output reads it under the same
 * lock, and WaitFor polls it. Accept and ReadUntil bound each wait at about 10 s, so a silent
 * program fails the test instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RecvMessage.Tests
{
    // Runs the built program as its own process against a message server played by a TcpListener.
    public class ProgramTests
    {
        private const string KeepAlive = "{ \"messageType\" : \"KEEPALIVE\" }\u0004";

        private readonly StringBuilder output = new StringBuilder();

        [Fact]
        public void ShowsEchoesKeepsAliveAndReconnects()
        {
            // Binding to port 0 picks a free port, and stopping the listener before the program
            // starts makes its first connects fail.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Process program = Start(port, "/Show /EnableEchoBack");
            try
            {
                // The server is not up yet: the program prints its settings, then failed connects.
                Assert.True(WaitFor(() => Output().Split('\n').Length > 6));
                Assert.StartsWith($"Host: [127.0.0.1]\nPort: [{port}]\nEnableEchoBack: [True]\nShow: [True]\n", Output());

                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                TcpClient server = Accept(listener);
                server.GetStream().Write(Encoding.ASCII.GetBytes("message-1"));
                // With /EnableEchoBack the nine bytes come back, along with at least one
                // keepalive.
                ReadUntil(server, text => text.Contains("message-1") && text.Contains(KeepAlive));
                Assert.True(WaitFor(() => Output().Contains("Read 9\nmessage-1\n")));

                // Closing the accepted connection must make the program connect again, or Accept
                // fails after 10 s.
                server.Close();
                Accept(listener).Close();
            }
            finally
            {
                // Kill(true) ends the process together with its descendants.
                program.Kill(true);
                listener.Stop();
            }
        }

        [Fact]
        public void WithoutSwitchesSendsOnlyKeepAlivesAndHidesText()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Process program = Start(((IPEndPoint)listener.LocalEndpoint).Port, "");
            try
            {
                TcpClient server = Accept(listener);
                server.GetStream().Write(Encoding.ASCII.GetBytes("message-2"));
                Assert.True(WaitFor(() => Output().Contains("Read 9\n")));

                // Once the keepalives are removed nothing may remain, so the message is not echoed
                // without /EnableEchoBack.
                Assert.Equal("", ReadUntil(server, text => text.Contains(KeepAlive)).Replace(KeepAlive, ""));
                Assert.DoesNotContain("message-2", Output());
            }
            finally
            {
                program.Kill(true);
                listener.Stop();
            }
        }

        private Process Start(int port, string switches)
        {
            string program = typeof(RecvMessageCommandLineArgs).Assembly.Location;
            ProcessStartInfo info = new ProcessStartInfo("dotnet", $"\"{program}\" /Host:127.0.0.1 /Port:{port} {switches}");
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            // Each line is stored with \n whatever the platform's line ending, which the expected
            // texts rely on.
            process.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
            process.BeginOutputReadLine();
            return process;
        }

        private string Output()
        {
            lock (output)
                return output.ToString();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 100 polls 100 ms apart, about 10 s in all, then one last check.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static TcpClient Accept(TcpListener listener)
        {
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "the program did not connect");
            accept.Result.ReceiveTimeout = 10000;
            return accept.Result;
        }

        // Reads what the program sends until the condition holds; a read that waits 10 s fails.
        private static string ReadUntil(TcpClient server, Func<string, bool> condition)
        {
            byte[] buffer = new byte[4096];
            string received = "";
            while (!condition(received))
            {
                int len = server.GetStream().Read(buffer, 0, buffer.Length);
                Assert.True(len > 0, "the program closed the connection");
                received += Encoding.ASCII.GetString(buffer, 0, len);
            }
            return received;
        }
    }
}
