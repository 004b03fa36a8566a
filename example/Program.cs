// The example plays the Unity engine's part, on the stand-in engine in stubs/: it builds a small scene from the
// scripts, starts the stand-in game server on this machine, steps frames, and prints what each job gives back.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static void Main()
    {
        var packed = Compress.CompressString("hello, 你好");
        Console.WriteLine($"compressed: {packed} -> {Compress.DecompressString(packed)}");

        "a log line".Debug("with", 2, "values");
        "a warning".Warning();
        "an error".Error();

        "level".StoreInUnity(3);
        "speeds".StoreInUnity(new[] { 1.5f, 2.5f });
        Console.WriteLine($"cache: level {"level".RestoreInUnity<int>()}, speeds {string.Join(", ", "speeds".RestoreInUnity<float[]>())}");

        var helper = new GameObject("TaskHelper", typeof(TaskHelper)).GetComponent<TaskHelper>();
        var listened = new GameObject("listened");
        listened.ListenActiveEvent(active => Console.WriteLine($"listener: active {active}"));
        listened.SetActive(false);
        listened.SetActive(true);

        TaskHelper.NewTask(100, () => Console.WriteLine($"task: delayed 100 ms, ran at {Time.realtimeSinceStartup:F2} s"));
        TaskHelper.NewTask(() => Console.WriteLine($"task: next frame, ran at {Time.realtimeSinceStartup:F2} s"));
        var rounds = 0;
        TaskHelper.NewRoundTask(40, task =>
        {
            Console.WriteLine($"task: round {++rounds} at {Time.realtimeSinceStartup:F2} s");
            if (rounds == 3) task.Cancel();
        });
        TaskHelper.escapeAction = () => Console.WriteLine("task: Escape pressed");
        StandIn.Step(10);
        StandIn.HoldKey(KeyCode.Escape, true);
        StandIn.Step();
        StandIn.HoldKey(KeyCode.Escape, false);

        var first = helper.GetAudioSource();
        first.Play();
        Console.WriteLine($"audio: a second source while the first plays: {helper.GetAudioSource() != first}");

        var animator = new GameObject("animation", typeof(RectTransform), typeof(SrcAnimator)).GetComponent<SrcAnimator>();
        var image = animator.GetComponent<Image>();
        animator.SetClips(Enumerable.Range(0, 3).Select(i => new Sprite { name = "frame" + i }), 25, false);
        animator.OnEvent(1, () => Console.WriteLine("animator: event on frame 1"));
        animator.OnComplete(() => Console.WriteLine("animator: complete"));
        for (var i = 0; i < 4; i++)
        {
            StandIn.Step(2);
            Console.WriteLine($"animator: shows {image.sprite.name}");
        }

        var fly = new GameObject("fly", typeof(RectTransform), typeof(FlyText)).GetComponent<FlyText>();
        fly.textPrefab = new GameObject("text", typeof(RectTransform), typeof(Text)).transform;
        fly.parent = new GameObject("canvas", typeof(RectTransform)).transform;
        fly.TextFly("-42", new Color(1, 0, 0));
        var text = fly.parent.GetChild(0).GetComponent<Text>();
        for (var i = 0; i < 5; i++)
        {
            StandIn.Step(10);
            Console.WriteLine($"fly text: {text.text} at {text.transform.localPosition}, alpha {text.color.a:F2}, active {text.gameObject.activeSelf}");
        }
        fly.TextFly("-7", new Color(1, 1, 1));
        Console.WriteLine($"fly text: the next line reuses it: {fly.parent.childCount == 1 && text.text == "-7"}");

        var server = new GameServer("127.0.0.1", 0);
        var connected = false;
        var tcp = TcpNet.NewInstance("127.0.0.1", server.Port, new GameObject("network").transform, () => connected = true);
        var dropped = false;
        tcp.OnDisconnected(() => dropped = true);
        string reply = null;
        tcp.RegistFunc(1, data => reply = Encoding.UTF8.GetString(data));
        StepUntil(() => connected);
        Console.WriteLine($"network: connected to {tcp.GetNetUrl()}");
        Send(tcp, "ping");
        StepUntil(() => reply != null);
        Console.WriteLine($"network: decrypted reply {reply}");

        server.DropAll();
        Console.WriteLine("network: the server drops the connection");
        StepUntil(() => dropped);
        Console.WriteLine($"network: the disconnect call ran: {dropped}");

        connected = false;
        tcp.Reconnect(() => connected = true);
        StepUntil(() => connected);
        reply = null;
        Send(tcp, "after reconnect");
        StepUntil(() => reply != null);
        Console.WriteLine($"network: reconnected, reply {reply}");

        Application.Quit();
        StepUntil(() => server.ClientCount == 0);
        Console.WriteLine($"network: closed at quit, clients left on the server: {server.ClientCount}");
        server.Stop();
    }

    static void Send(TcpNet tcp, string line)
    {
        var payload = Encoding.UTF8.GetBytes(line);
        tcp.SendDataToServer(TcpNet.IntoBytesBigEnd(4 + payload.Length).Concat(TcpNet.IntoBytesBigEnd(1)).Concat(payload).ToArray());
    }

    // Steps frames, as the engine runs them, until the condition holds or five seconds pass.
    static void StepUntil(Func<bool> done, int frames = 250)
    {
        for (var i = 0; i < frames && !done(); i++)
        {
            Thread.Sleep(20);
            StandIn.Step();
        }
    }
}
