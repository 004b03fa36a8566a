/*
 * Exercises TcpNet against local servers. It covers connecting, handing framed replies to the
 * handler registered for each message id, disconnect and reconnect callbacks, teardown, and
 * reading a frame that arrives in pieces. Each test builds a TcpNet on a GameObject, steps frames
 * with Helpers.StepUntil until an asynchronous event shows up, then asserts and calls CloseAll.
 * The shared server is stopped in Dispose, and xUnit builds a fresh class instance for every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class TcpNetTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, and the tests read the chosen one back through
    /// Port.
    /// </summary>
    readonly GameServer server = new GameServer("127.0.0.1", 0);

    public void Dispose() => server.Stop();

    static TcpNet Connect(GameServer to, GameObject on = null)
    {
        var connected = false;
        var tcp = TcpNet.NewInstance("127.0.0.1", to.Port, (on ?? new GameObject("net")).transform, () => connected = true);
        // The pause shows the connect callback does not fire by itself; it only runs once frames
        // are stepped.
        Thread.Sleep(100);
        Assert.False(connected);
        Helpers.StepUntil(() => connected);
        Assert.True(connected);
        return tcp;
    }

    static void Send(TcpNet tcp, int id, string line)
    {
        var payload = Encoding.UTF8.GetBytes(line);
        // A frame is a big-endian length, then the id, then the UTF-8 payload, and the length
        // counts the four id bytes plus the payload. For example, "a" gives a length of 5, then id
        // 1, then one byte.
        tcp.SendDataToServer(TcpNet.IntoBytesBigEnd(4 + payload.Length).Concat(TcpNet.IntoBytesBigEnd(id)).Concat(payload).ToArray());
    }

    [Fact]
    public void ConnectsAndHandsEachDecryptedReplyToItsHandler()
    {
        var tcp = Connect(server);
        Assert.Equal($"127.0.0.1:{server.Port}", tcp.GetNetUrl());
        var got = new List<string>();
        var received = 0;
        tcp.RegistFunc(1, data => got.Add("1:" + Encoding.UTF8.GetString(data)));
        tcp.RegistFunc(2, data => got.Add("2:" + Encoding.UTF8.GetString(data)));
        tcp.SetReceiveInvoke(() => received++);
        var lines = Helpers.Capture(() =>
        {
            Send(tcp, 1, "a");
            Send(tcp, 2, "a longer line, 你好");
            // An empty payload still makes a frame of length 4, so handler 1 receives an empty
            // array and records "1:".
            Send(tcp, 1, "");
            // No handler is registered for id 7. The frame still counts toward the four receives,
            // and a warning naming 7 is expected.
            Send(tcp, 7, "nobody's");
            Helpers.StepUntil(() => received == 4);
        });
        Assert.Equal(new[] { "1:a", "2:a longer line, 你好", "1:" }, got);
        Assert.Contains(lines, line => line.StartsWith("Warning:") && line.Contains("7"));
        tcp.CloseAll();
    }

    [Fact]
    public void LosingTheServerRunsTheDisconnectCallOnce()
    {
        var gone = new GameServer("127.0.0.1", 0);
        gone.Stop();
        // The stopped server refuses the connection, and that refusal has to reach the disconnect
        // callback too.
        var refused = TcpNet.NewInstance("127.0.0.1", gone.Port, new GameObject("refused").transform);
        var refusals = 0;
        refused.OnDisconnected(() => refusals++);
        var tcp = Connect(server);
        var drops = 0;
        tcp.OnDisconnected(() => drops++);
        server.DropAll();
        Thread.Sleep(100);
        Assert.Equal(0, drops);
        Helpers.StepUntil(() => drops > 0 && refusals > 0);
        // More steps after both callbacks have fired check that neither one runs a second time.
        StandIn.Step(20);
        Assert.Equal(1, drops);
        Assert.Equal(1, refusals);
        refused.CloseAll();
        tcp.CloseAll();
    }

    [Fact]
    public void ReconnectAfterADropConnectsToTheNewAddress()
    {
        var tcp = Connect(server);
        var again = 0;
        // Reconnecting while still connected neither runs the callback nor opens a second
        // connection.
        tcp.Reconnect(() => again++);
        StandIn.Step(10);
        Assert.Equal(0, again);
        Assert.Equal(1, server.ClientCount);

        var drops = 0;
        tcp.OnDisconnected(() => drops++);
        server.DropAll();
        Helpers.StepUntil(() => drops == 1);
        var other = new GameServer("127.0.0.1", 0);
        // After a drop, Reconnect must use the address set here, not the old server.
        tcp.ChangeAddrPort("127.0.0.1", other.Port);
        tcp.Reconnect(() => again++);
        Helpers.StepUntil(() => again == 1);
        Assert.Equal(1, other.ClientCount);
        string reply = null;
        tcp.RegistFunc(3, data => reply = Encoding.UTF8.GetString(data));
        Send(tcp, 3, "back");
        Helpers.StepUntil(() => reply != null);
        Assert.Equal("back", reply);

        other.DropAll();
        Helpers.StepUntil(() => drops == 2);
        Assert.Equal(2, drops);
        tcp.CloseAll();
        other.Stop();
    }

    [Fact]
    public void CloseAllAndQuitCloseTheConnectionAndRemoveTheUpdater()
    {
        var closed = new GameObject("closed");
        Connect(server, closed).CloseAll();
        // CloseAll also removes the updater component from its GameObject.
        Assert.Null(closed.GetComponent<MonoBehaviour>());
        Helpers.StepUntil(() => server.ClientCount == 0);
        Assert.Equal(0, server.ClientCount);

        var quit = new GameObject("quit");
        Connect(server, quit);
        Application.Quit();
        Assert.Null(quit.GetComponent<MonoBehaviour>());
        Helpers.StepUntil(() => server.ClientCount == 0);
        Assert.Equal(0, server.ClientCount);
    }

    [Fact]
    public void RegainingFocusSendsAHeartbeatThatIsDropped()
    {
        var tcp = Connect(server);
        var received = 0;
        var heartbeats = 0;
        tcp.SetReceiveInvoke(() => received++);
        tcp.RegistFunc(10, data => heartbeats++);
        // No message arrives while focus is lost.
        StandIn.Focus(false);
        Thread.Sleep(100);
        StandIn.Step(5);
        Assert.Equal(0, received);
        StandIn.Focus(true);
        Helpers.StepUntil(() => received == 1);
        Assert.Equal(1, received);
        // The heartbeat's reply reaches the receive callback but is not handed to the handler
        // registered for id 10.
        Assert.Equal(0, heartbeats);
        tcp.CloseAll();
    }

    [Fact]
    public void AFrameSplitOneByteInIsReadWholeAndAClosingServerEndsTheReads()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var tcp = TcpNet.NewInstance("127.0.0.1", ((IPEndPoint) listener.LocalEndpoint).Port, new GameObject("split").transform);
        var peer = listener.AcceptSocket();
        var got = new List<int>();
        tcp.RegistFunc(5, data => got.Add(5));
        tcp.RegistFunc(6, data => got.Add(6));
        // The first send stops partway into the second frame, so the reader has to wait for the
        // rest before it dispatches.
        peer.Send(new byte[] { 4, 0, 0, 0, 5, 0, 0, 0, 4 });
        Thread.Sleep(100);
        peer.Send(new byte[] { 0, 0, 0, 6, 0, 0, 0 });
        Helpers.StepUntil(() => got.Count == 2);
        Assert.Equal(new[] { 5, 6 }, got);

        peer.Close();
        Thread.Sleep(100);
        // After the peer closes, the process must use under 250 ms of CPU time over half a second,
        // which shows the reads stopped rather than looping on a closed socket.
        var cpu = Process.GetCurrentProcess().TotalProcessorTime;
        Thread.Sleep(500);
        Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds, 0, 250);
        tcp.CloseAll();
        listener.Stop();
    }
}
