/*
 * TCP client that connects to a literal IP address and reads length-prefixed frames on socket
 * callback threads. Each frame holds a 4-byte length (covering the 4-byte message id plus the
 * payload), the message id, and a DES-encrypted payload. ReadBuffer splits frames out of the
 * receive buffer and queues them. The private Updater component drains that queue on the main
 * thread in FixedUpdate and dispatches payloads by message id to handlers from RegistFunc. A
 * background thread sends a heartbeat frame every 15 seconds, and send or connect failures set a
 * flag that Updater turns into one disconnect callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

public class TcpNet
{
    #region 私有变量

    /// <summary>
    /// Maps message id to handler. RegistFunc fills it, and StartToReadMsg reads it on the main
    /// thread.
    /// </summary>
    private Dictionary<int, Action<byte[]>> invokeFuncPool =
        new Dictionary<int, Action<byte[]>>();

    IPEndPoint endPoint = null;
    Socket socket = null;
    string Addr;
    int Port;
    private Transform obj;

    /// <summary>
    /// Filled by receive callbacks on thread-pool threads and drained by Updater on the main
    /// thread, which is why a concurrent queue is used.
    /// </summary>
    ConcurrentQueue<ReceiveData> receiveQueue = new ConcurrentQueue<ReceiveData>();
    private byte[] key = Encoding.Default.GetBytes("DESKEY00");
    private byte[] iv = Encoding.Default.GetBytes("DESIV000");
    /// <summary>
    /// When set, each non-empty payload is DES-decrypted with key and iv before it is queued.
    /// </summary>
    private bool needCode = true;

    #endregion

    public int GetNetPort()
    {
        return Port;
    }

    public string GetNetAddr()
    {
        return Addr;
    }

    public string GetNetUrl()
    {
        return string.Format("{0}:{1}", Addr, Port);
    }

    /// <summary>
    /// 注册服务器回调
    /// </summary>
    /// <param name="msgId">Message identifier.</param>
    /// <param name="func">Func.</param>
    public void RegistFunc(int msgId, Action<byte[]> func = null)
    {
        // Overwrites any handler already registered for msgId.
        invokeFuncPool[msgId] = func;
    }

    #region 发送本地数据到服务器

    public void SendDataToServer(byte[] bytes)
    {
        try
        {
            // Sends the bytes exactly as given; the caller must add the framing and encryption. A
            // failure marks the connection as failed, so Updater raises the disconnect callback on
            // its next FixedUpdate.
            socket.Send(bytes);
        }
        catch
        {
            lastComponent.ConnectedFailed();
        }
    }

    #endregion

    #region 连接服务器

    System.Action disEvent;

    public void OnDisconnected(System.Action call)
    {
        // The callback is kept in disEvent so Reconnect can hand it to the new Updater, whose
        // disconnect callback starts out empty.
        disEvent = call;
        if (lastComponent != null)
            lastComponent.ListenDisConnected(disEvent);
    }

    /// <summary>
    /// 强制断开重连
    /// </summary>
    public void Reconnect(System.Action onConnected = null)
    {
        if (socket != null && socket.Connected)
            return;
        // Order of steps: tear down the old socket and Updater, start a fresh Updater on obj,
        // re-attach the disconnect callback, connect, then start the new heartbeat thread.
        CloseAll();
        if (heartBeat != null)
            heartBeat.Abort();
        heartBeat = new Thread(() =>
        {
            while (true)
                CheckHeartBeat();
        });
        lastComponent = obj.gameObject.AddComponent<Updater>();
        lastComponent.SetTcp(this);
        OnDisconnected(disEvent);
        ConnectToServer(onConnected);
        heartBeat.IsBackground = true;
        heartBeat.Start();
    }

    #endregion

    #region 关闭连接

    public void CloseAll()
    {
        // With no socket, nothing is torn down, so a second call does nothing.
        if (socket != null)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (System.Exception ex)
            {
                Debug.Log(ex);
            }

            try
            {
                socket.Close();
                socket = null;
                Debug.Log("network is closed!");
            }
            finally
            {
                // Runs even if Close throws. It removes the Updater so no more messages are
                // dispatched, and it stops the heartbeat thread.
                Updater.Destroy(lastComponent);
                heartBeat?.Abort();
                if (socket != null)
                    socket.Close();
                socket = null;
            }
        }
    }

    #endregion


    public static TcpNet NewInstance(string addr, int port, Transform trans, Action connected = null)
    {
        TcpNet tcp = new TcpNet();
        tcp.Addr = addr;
        tcp.Port = port;
        // The heartbeat thread sends its first frame 15 s after it starts. If the socket isn't
        // connected by then, the send fails and is reported as a disconnect.
        tcp.heartBeat = new Thread(() =>
        {
            while (true)
                tcp.CheckHeartBeat();
        });
        tcp.heartBeat.IsBackground = true;
        tcp.heartBeat.Start();
        tcp.lastComponent = trans.gameObject.AddComponent<Updater>();
        tcp.lastComponent.SetTcp(tcp);
        tcp.ConnectToServer(connected);
        // Reconnect later uses obj to attach its new Updater.
        tcp.obj = trans;
        return tcp;
    }

    /// <summary>
    /// 初始化请求链接
    /// </summary>
    private void ReceiveMsgFromServer(int index)
    {
        if (socket == null)
            return;
        // Receives into buffer after the index bytes left over from the previous read, so a frame
        // that arrives split across reads is joined.
        socket.BeginReceive(buffer, index, buffer.Length - index, 0, result =>
        {
            int cnt;
            try
            {
                cnt = ((Socket) result.AsyncState).EndReceive(result);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            // A read of 0 bytes means the peer closed the connection; receiving stops and no new
            // receive is posted.
            if (cnt == 0)
                return;
            // ReadBuffer consumes the complete frames among index + cnt bytes. It returns in cnt
            // how many trailing bytes it kept at the start of buffer, and that count becomes the
            // next receive offset.
            ReadBuffer(buffer, index + cnt, out cnt);
            ReceiveMsgFromServer(cnt);
        }, socket);
    }

    public void ChangeAddrPort(string addr, int port)
    {
        Addr = addr;
        Port = port;
    }

    /// <summary>
    /// 连接服务器， 并监听服务器消息
    /// </summary>
    private void ConnectToServer(Action onConnected = null)
    {
        if (Addr == "")
        {
            Application.Quit();
            return;
        }

        // Addr must be a literal IPv4 or IPv6 address. IPAddress.Parse throws on anything else,
        // and that happens outside the try below.
        IPAddress ipaddress = IPAddress.Parse(Addr);
        endPoint = new IPEndPoint(ipaddress, Port);
        socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.BeginConnect(endPoint, data =>
            {
                // Runs on a callback thread, so onConnected is not called here. It is handed to
                // Updater, which runs it on the main thread in FixedUpdate.
                if (!socket.Connected)
                {
                    lastComponent.ConnectedFailed();
                    Debug.Log($"({endPoint})连接失败");
                    return;
                }
                socket.NoDelay = true;
                ReceiveMsgFromServer(0);
                lastComponent.SetOnConnected(onConnected);
                Debug.Log("服务器连接成功");
            }, socket);
        }
        catch (Exception er)
        {
            Debug.Log("连接超时，服务器没有响应！线程终结");
            Debug.LogError(er.ToString() + "\n" + Addr + ":" + Port);
            disEvent?.Invoke();
            CloseAll();
            return;
        }
    }

    #region 心跳

    private Thread heartBeat;
    /// <summary>
    /// Messages with this id are treated as heartbeats and are not dispatched to handlers.
    /// </summary>
    static int heartBeatId = 10;

    /// <summary>
    /// A complete little-endian frame: length 4 (the message id only, no payload), then the
    /// heartbeat id. This matches how BytesToIntBigEnd reads it on little-endian platforms.
    /// </summary>
    static byte[] heartBeatBytes =
    {
        4, 0, 0, 0, (byte) heartBeatId, 0, 0, 0
    };

    /// <summary>
    /// 给服务器发送心跳
    /// </summary>
    private void CheckHeartBeat()
    {
        // Loops forever on the background thread: a 15 s pause, then one heartbeat send.
        Thread.Sleep(15000);
        try
        {
            socket.Send(heartBeatBytes, 0);
        }
        catch
        {
            lastComponent.ConnectedFailed();
        }
    }

    #endregion

    #region 计时器

    static int TCPMsgIdLen = 4;
    static int TCPDataLen = 4;

    private Updater lastComponent;
    /// <summary>
    /// Invoked on the main thread for every dequeued message, heartbeats included, before dispatch.
    /// </summary>
    System.Action dataReceiveInvoke;

    public void SetReceiveInvoke(System.Action call)
    {
        dataReceiveInvoke = call;
    }

    /// <summary>
    /// Pooled message record. Instances are reused after Return, which StartToReadMsg calls once
    /// the handler has finished.
    /// </summary>
    class ReceiveData
    {
        public byte[] data;
        public int MsgId;

        private static ConcurrentQueue<ReceiveData> queue = new ConcurrentQueue<ReceiveData>();

        public static ReceiveData GetOne()
        {
            if (!queue.TryDequeue(out ReceiveData da))
            {
                da = new ReceiveData();
            }

            return da;
        }

        public void Return()
        {
            queue.Enqueue(this);
        }
    }

    private class Updater : MonoBehaviour
    {
        public TcpNet tcp;
        private Action connected;
        private Action disconnected;
        private bool init;
        private bool connectError;

        public void SetTcp(TcpNet tcp)
        {
            this.tcp = tcp;
            init = false;
            DontDestroyOnLoad(this);
        }

        public void SetOnConnected(Action a)
        {
            connected = a;
        }

        public void ConnectedFailed()
        {
            connectError = true;
        }

        public void ListenDisConnected(System.Action dis)
        {
            disconnected = dis;
        }

        private void FixedUpdate()
        {
            if (tcp == null) return;
            // Fires the disconnect callback once and then clears it, either on a flagged failure
            // or when a socket that was connected drops. Reconnect re-attaches the callback.
            if (connectError || (init && !tcp.socket.Connected))
            {
                connectError = false;
                disconnected?.Invoke();
                disconnected = null;
            }
            else if (tcp.socket.Connected)
            {
                // Once connected, the pending connected callback runs a single time, and queued
                // messages are dispatched on every fixed step.
                init = true;
                if (connected != null)
                {
                    var onConnected = connected;
                    connected = null;
                    onConnected();
                }

                tcp.StartToReadMsg();
            }
        }

        void OnApplicationQuit()
        {
            tcp.CloseAll();
        }

        /// <summary>
        /// 熄屏重连检测
        /// </summary>
        /// <param name="focus"></param>
        void OnApplicationFocus(bool focus)
        {
            // On regaining focus, a heartbeat is sent at once. A connection that died in the
            // background is then flagged without waiting for the heartbeat thread.
            if (focus && tcp.socket.Connected)
            {
                try
                {
                    tcp.socket.Send(heartBeatBytes, 0);
                }
                catch
                {
                    ConnectedFailed();
                }
            }
        }
    }

    #endregion

    #region 接收数据

    /// <summary>
    ///     解析消息
    /// </summary>
    private void StartToReadMsg()
    {
        // Only the messages present at this moment are processed; messages arriving during
        // dispatch wait for the next fixed step.
        var cnt = receiveQueue.Count;
        for (var j = 0; j < cnt; j++)
        {
            if (!receiveQueue.TryDequeue(out ReceiveData msgData)) continue;
            dataReceiveInvoke?.Invoke();
            if (msgData.MsgId == heartBeatId) //heartBeat
            {
                msgData.Return();
                continue;
            }

            //这个判断消息有没有存在， 有则调用，没有也直接不要
            if (invokeFuncPool.ContainsKey(msgData.MsgId))
            {
                invokeFuncPool[msgData.MsgId](msgData.data);
            }
            else
            {
                Debug.LogWarning($"消息id ->{msgData.MsgId} 没有注册");
            }

            msgData.Return();
        }
    }

    /// <summary>
    /// 读取buffer数据
    /// </summary>
    /// <param name="newBuffer"></param>
    /// <param name="totalCount">读取的字符数</param>
    private void ReadBuffer(byte[] newBuffer, int totalCount, out int len)
    {
        // A frame at offset i is [length][msg id][payload], where length = 4 + payload size.
        // Example: 10 bytes holding one 8-byte heartbeat frame plus 2 bytes of the next frame. The
        // heartbeat is queued and i moves to 8. Fewer than 8 bytes remain, so the loop stops, and
        // those 2 bytes are copied to buffer[0..1] with len 2.
        byte[] dataLen = new byte[TCPDataLen];
        byte[] msgId = new byte[TCPMsgIdLen];
        var i = 0;
        for (; i < totalCount; i++)
        {
            // Both 4-byte header fields must be present before a frame can be read.
            if (totalCount < i + TCPMsgIdLen + TCPDataLen)
                break;
            //data length
            Buffer.BlockCopy(newBuffer, i, dataLen, 0, TCPDataLen);
            var dataLenInt = BytesToIntBigEnd(dataLen);
            // A length below 4 can't hold a message id. In that case the loop advances one byte
            // and tries again from the next offset.
            if (dataLenInt >= TCPMsgIdLen)
            {
                // The payload hasn't fully arrived yet, so the loop stops and keeps the frame from
                // i onward for the next read.
                if (totalCount - i - TCPDataLen < dataLenInt)
                    break;
                Buffer.BlockCopy(newBuffer, i + TCPDataLen, msgId, 0, TCPMsgIdLen);
                var msgIdInt = BytesToIntBigEnd(msgId);
                byte[] data = new byte[dataLenInt - TCPMsgIdLen];
                Buffer.BlockCopy(newBuffer, TCPMsgIdLen + i + TCPDataLen, data, 0, data.Length);
                ReceiveData da = ReceiveData.GetOne();
                // If decryption fails, DecryptFromBytes logs the error and returns null, so a
                // handler can receive a null payload.
                da.data = needCode && data != null && data.Length > 0 ? DecryptFromBytes(data, key, iv) : data;
                da.MsgId = msgIdInt;
                receiveQueue.Enqueue(da);
                // Together with the loop's i++, this moves i to the first byte after the frame,
                // which is i + 4 + length.
                i = i + dataLenInt + TCPDataLen - 1;
            }
        }

        // Every byte was consumed, so nothing is carried over to the next read.
        if (i == totalCount)
        {
            len = 0;
            return;
        }

        len = totalCount - i;
        Buffer.BlockCopy(buffer, i, buffer, 0, len);
    }


    #endregion

    #region 工具

    public static byte[] DecryptFromBytes(byte[] cryptBytes, byte[] tmpkey, byte[] tmpiv)
    {
        try
        {
            DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider()
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
            // Uses DES in CBC mode with PKCS7 padding; the key and IV must be 8 bytes each.
            var result = desProvider.CreateDecryptor(tmpkey, tmpiv)
                .TransformFinalBlock(cryptBytes, 0, cryptBytes.Length);
            desProvider.Clear();
            return result;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            return null;
        }
    }

    #region

    public static byte[] IntoBytesBigEnd(int num)
    {
        // BitConverter uses the platform's byte order (BitConverter.IsLittleEndian), so on common
        // little-endian machines the low byte comes first.
        return BitConverter.GetBytes(num);
    }

    public static int BytesToIntBigEnd(byte[] data)
    {
        return BitConverter.ToInt32(data, 0);
    }

    /// <summary>
    /// 缓冲区设置
    /// </summary>
    private byte[] buffer = new byte[3145728]; //包含buffer会进行粘包处理，
    #endregion
    #endregion
}
