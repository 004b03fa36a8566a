// Stand-in for the game's server: not the game's server. It answers each frame that a client sends with a frame
// of the same id whose payload is the sent payload, DES-encrypted with the key and IV that TcpNet decrypts with.
// A frame is a 4-byte length (4 + payload length), a 4-byte message id, then the payload, ints as BitConverter
// writes them (as TcpNet.IntoBytesBigEnd does).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public class GameServer
{
    static readonly byte[] key = Encoding.ASCII.GetBytes("DESKEY00");
    static readonly byte[] iv = Encoding.ASCII.GetBytes("DESIV000");

    readonly TcpListener listener;
    readonly List<Socket> clients = new List<Socket>();

    /// <summary>Listens at addr:port; port 0 picks a free one, which Port reports.</summary>
    public GameServer(string addr, int port)
    {
        listener = new TcpListener(IPAddress.Parse(addr), port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint) listener.LocalEndpoint).Port;

    public int ClientCount
    {
        get { lock (clients) return clients.Count; }
    }

    /// <summary>Drops every client at once, abruptly, as a crashed server does: a reset.</summary>
    public void DropAll()
    {
        lock (clients)
        {
            foreach (var client in clients)
            {
                client.LingerState = new LingerOption(true, 0);
                client.Close();
            }
            clients.Clear();
        }
    }

    public void Stop()
    {
        listener.Stop();
        DropAll();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptSocket();
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
            // stopped
        }
    }

    void Serve(Socket client)
    {
        try
        {
            while (true)
            {
                var length = BitConverter.ToInt32(Read(client, 4), 0);
                var id = Read(client, 4);
                var payload = Read(client, length - 4);
                if (payload.Length > 0)
                    using (var des = new DESCryptoServiceProvider { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
                        payload = des.CreateEncryptor(key, iv).TransformFinalBlock(payload, 0, payload.Length);
                var reply = new MemoryStream();
                reply.Write(BitConverter.GetBytes(4 + payload.Length), 0, 4);
                reply.Write(id, 0, 4);
                reply.Write(payload, 0, payload.Length);
                client.Send(reply.ToArray());
            }
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is EndOfStreamException)
        {
            lock (clients) clients.Remove(client);
            client.Close();
        }
    }

    static byte[] Read(Socket client, int count)
    {
        var data = new byte[count];
        for (var got = 0; got < count;)
        {
            var n = client.Receive(data, got, count - got, SocketFlags.None);
            if (n == 0) throw new EndOfStreamException();
            got += n;
        }
        return data;
    }
}
