using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class ScriptTests
{
    [Fact]
    public void CompressRoundTripsAndRejectsBadInput()
    {
        var line = "hello, 你好 " + new string('x', 9000);
        Assert.Equal(line, Compress.DecompressString(Compress.CompressString(line)));
        var data = Enumerable.Range(0, 9000).Select(i => (byte) (i * 7)).ToArray();
        Assert.Equal(data, Compress.Decompress(Compress.CompressData(data)));
        Assert.ThrowsAny<Exception>(() => Compress.Decompress(new byte[] { 1, 2, 3 }));
        Assert.Throws<FormatException>(() => Compress.DecompressString("not base64!"));
    }

    [Fact]
    public void LogReachesTheConsoleAsLogWarningAndError()
    {
        var lines = Helpers.Capture(() =>
        {
            "d".Debug();
            "d".Debug(1, "x");
            "w".Warning(2);
            "e".Error();
            "e".Error(3);
            Log.Debugs("ds");
            Log.Warnings("ws");
            Log.Errors("es");
        });
        Assert.Equal(new[] { "d", "d", "1", "x", "Warning: w", "Warning: 2", "Error: e", "Error: e", "Error: 3", "ds", "Warning: ws", "Error: es" }, lines);
    }

    [Fact]
    public void PlayerCacheRestoresEachStoredType()
    {
        Check(7);
        Check(1L << 40);
        Check((byte) 200);
        Check(0.1f);
        Check(0.1);
        Check("text");
        Check(new[] { 1, 2 });
        Check(new[] { 1L << 40 });
        Check(new[] { 0.1f, 2f });
        Check(new[] { 0.1, 2.0 });
        Check(new byte[] { 0, 255 });
        Assert.True("cache.test".HasKey());
        "cache.test".RemoveKey();
        Assert.False("cache.test".HasKey());
        Assert.Equal(0, "cache.test".RestoreInUnity<int>());
        Assert.Null("cache.test".RestoreInUnity<int[]>());
    }

    static void Check<T>(T value)
    {
        "cache.test".StoreInUnity(value);
        Assert.Equal(value, "cache.test".RestoreInUnity<T>());
    }

    [Fact]
    public void ActiveListenerReportsDeactivationAndActivation()
    {
        var go = new GameObject("listened");
        var seen = new List<bool>();
        go.ListenActiveEvent(seen.Add);
        go.SetActive(false);
        go.SetActive(true);
        var byTransform = new List<bool>();
        go.transform.ListenActiveEvent(byTransform.Add);
        go.SetActive(false);
        go.SetActive(true);
        Assert.Equal(new[] { false, true }, seen);
        Assert.Equal(new[] { false, true }, byTransform);
        Object.Destroy(go);
    }

    [Fact]
    public void TaskHelperRunsTasksOnItsFrames()
    {
        var helper = new GameObject("tasks", typeof(TaskHelper));
        var ran = new List<string>();
        TaskHelper.NewTask(() => ran.Add("next"));
        TaskHelper.NewTask(100, () => ran.Add("delayed"));
        TaskHelper.NewTask(20, () => ran.Add("cancelled")).Cancel();
        var rounds = 0;
        var round = TaskHelper.NewRoundTask(50, task => rounds++);
        StandIn.Step();
        Assert.Equal(new[] { "next" }, ran);
        StandIn.Step(3);
        Assert.Equal(new[] { "next" }, ran);
        StandIn.Step(6);
        Assert.Equal(new[] { "next", "delayed" }, ran);
        Assert.Equal(3, rounds);
        round.Cancel();
        StandIn.Step(10);
        Assert.Equal(3, rounds);

        var escapes = 0;
        TaskHelper.escapeAction = () => escapes++;
        StandIn.Step();
        StandIn.HoldKey(KeyCode.Escape, true);
        StandIn.Step(2);
        StandIn.HoldKey(KeyCode.Escape, false);
        StandIn.Step();
        TaskHelper.escapeAction = null;
        Assert.Equal(1, escapes);
        Object.Destroy(helper);
    }

    [Fact]
    public void GetAudioSourceHandsBackAnIdleSourceOrANewOne()
    {
        var helper = new GameObject("audio", typeof(TaskHelper)).GetComponent<TaskHelper>();
        var first = helper.GetAudioSource();
        first.Play();
        var second = helper.GetAudioSource();
        Assert.NotSame(first, second);
        Assert.Same(second, helper.GetAudioSource());
        second.Play();
        first.Stop();
        Assert.Same(first, helper.GetAudioSource());
        second.Stop();
        Object.Destroy(helper.gameObject);
        var next = new GameObject("next scene", typeof(TaskHelper)).GetComponent<TaskHelper>();
        Assert.Same(next.gameObject, next.GetAudioSource().gameObject);
        Object.Destroy(next.gameObject);
    }

    [Fact]
    public void SrcAnimatorOnAUiObjectLoopsItsFramesAndFiresEvents()
    {
        var go = new GameObject("ui", typeof(RectTransform), typeof(SrcAnimator));
        var animator = go.GetComponent<SrcAnimator>();
        var image = go.GetComponent<Image>();
        Assert.Null(go.GetComponent<SpriteRenderer>());
        var sprites = new[] { new Sprite(), new Sprite(), new Sprite() };
        var events = new List<string>();
        animator.SetClips(sprites, 25); // 50 fixed steps a second / 25 = a frame every 2 steps
        Assert.Same(sprites[0], image.sprite);
        animator.OnEvent(1, () => events.Add("frame 1"));
        animator.OnComplete(() => events.Add("complete"));
        StandIn.Step(3);
        Assert.Same(sprites[0], image.sprite);
        Assert.Empty(events);
        StandIn.Step();
        Assert.Same(sprites[1], image.sprite);
        Assert.Equal(new[] { "frame 1" }, events);
        StandIn.Step(2);
        Assert.Same(sprites[2], image.sprite);
        Assert.Equal(new[] { "frame 1", "complete" }, events);
        StandIn.Step(4);
        Assert.Same(sprites[1], image.sprite);
        Assert.Equal(2, events.Count);
        animator.setNativeSize(2);
        Assert.Equal(new Vector3(2, 2, 2), go.transform.localScale);
        Object.Destroy(go);
    }

    [Fact]
    public void SrcAnimatorOnAWorldObjectStopsOnItsLastFrame()
    {
        var go = new GameObject("world", typeof(SrcAnimator));
        var animator = go.GetComponent<SrcAnimator>();
        var render = go.GetComponent<SpriteRenderer>();
        Assert.Null(go.GetComponent<Image>());
        var sprites = new[] { new Sprite(), new Sprite() };
        var completed = 0;
        animator.SetClips(sprites, 50, false).OnComplete(() => completed++);
        StandIn.Step(5);
        Assert.Same(sprites[1], render.sprite);
        Assert.Equal(1, completed);
        animator.setNativeSize(new Vector3(1, 2, 3));
        Assert.Equal(new Vector3(1, 2, 3), go.transform.localScale);

        animator.SetClips(null);
        var atOnce = 0;
        animator.OnEvent(3, () => atOnce++);
        animator.OnComplete(() => atOnce++);
        Assert.Equal(2, atOnce);
        Object.Destroy(go);
    }

    [Fact]
    public void FlyTextFliesFadesAndReturnsToThePool()
    {
        var fly = new GameObject("fly", typeof(RectTransform), typeof(FlyText)).GetComponent<FlyText>();
        fly.textPrefab = new GameObject("text", typeof(RectTransform), typeof(Text)).transform;
        fly.parent = new GameObject("canvas", typeof(RectTransform)).transform;
        fly.transform.localPosition = new Vector3(100, 0, 0);
        fly.TextFly("-42", new Color(1, 0, 0));
        var text = fly.parent.GetChild(0).GetComponent<Text>();
        Assert.Equal("-42", text.text);
        Assert.Equal(new Color(1, 0, 0), text.color);
        Assert.Equal(new Vector3(100, 10, 0), text.transform.localPosition);
        StandIn.Step(5);
        Assert.NotEqual(Vector3.one, text.transform.localScale);
        StandIn.Step(20);
        Assert.Equal(Vector3.one, text.transform.localScale);
        Assert.InRange(text.color.a, 0.01f, 0.99f);
        Assert.True(text.gameObject.activeSelf);
        StandIn.Step(16);
        Assert.Equal(new Vector3(120, 50, 0), text.transform.localPosition);
        Assert.Equal(0.001f, text.color.a, 3);
        Assert.False(text.gameObject.activeSelf);

        fly.TextFly("-7", new Color(1, 1, 1));
        Assert.Equal(1, fly.parent.childCount);
        Assert.Same(text, fly.parent.GetChild(0).GetComponent<Text>());
        Assert.True(text.gameObject.activeSelf);
        Assert.Equal("-7", text.text);
        StandIn.Step(45);

        Object.Destroy(text.gameObject);
        fly.parent = new GameObject("next scene", typeof(RectTransform)).transform;
        fly.TextFly("-1", new Color(1, 1, 1));
        Assert.True(fly.parent.GetChild(0).GetComponent<Text>() != null);
        StandIn.Step(45);
    }
}
