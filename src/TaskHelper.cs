/*
 * Runs callbacks from Unity's LateUpdate: one-shot actions for the next frame, delayed and
 * repeating timed tasks keyed by uid, and an Escape-key action. The queues and the task table are
 * static, so tasks run only while an enabled TaskHelper exists. It also hands out reusable
 * AudioSources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 时间轴操作助手
/// </summary>
public class TaskHelper : MonoBehaviour
{
    static List<AudioSource> sourceList = new List<AudioSource>();

    public AudioSource GetAudioSource()
    {
        // Drops sources whose component was destroyed, since Unity's overloaded == treats those as
        // null.
        sourceList.RemoveAll(source => source == null);
        var count = sourceList.Count;
        for (int i = 0; i < count; i++)
        {
            var curSource = sourceList[i];
            // Returns the first idle source. A source stays idle until the caller plays it, so two
            // calls made before Play return the same source.
            if (!curSource.isPlaying)
            {
                curSource.playOnAwake = false;
                curSource.loop = false;
                return curSource;
            }
        }

        var newSource = gameObject.AddComponent<AudioSource>();
        sourceList.Add(newSource);
        newSource.playOnAwake = false;
        newSource.loop = false;
        return newSource;
    }

    /// <summary>
    /// 任务调度
    /// </summary>
    public class GameTaskCell
    {
        /// <summary>
        /// The callback receives its own cell, so a repeating task can call Cancel from inside
        /// itself.
        /// </summary>
        public Action<GameTaskCell> call;

        /// <summary>
        /// 最后执行点
        /// </summary>
        public float lastInvokeMills;

        /// <summary>
        /// 执行时间间距
        /// </summary>
        public float invokeGap;

        /// <summary>
        /// 是否结束
        /// </summary>
        public bool end;

        /// <summary>
        /// 是否循环任务
        /// </summary>
        public bool roundTask;

        public long uid;

        /// <summary>
        /// Only sets a flag; LateUpdate removes the task on its next pass without calling it.
        /// </summary>
        public void Cancel()
        {
            end = true;
        }
    }

    static long key;

    static ConcurrentQueue<Action> updateTask = new ConcurrentQueue<Action>();
    static ConcurrentDictionary<long, GameTaskCell> roundTask = new ConcurrentDictionary<long, GameTaskCell>();

    /// <summary>
    /// 等待时间后，执行某事件
    /// </summary>
    /// <param name="waitMills">等待时长,毫秒</param>
    /// <param name="call"></param>
    /// <returns></returns>
    public static GameTaskCell NewTask(float waitMills, Action call)
    {
        // Converts milliseconds into a due time in seconds. For example, waitMills 1500 at
        // realtime 10.0 makes the task due at 11.5.
        key++;
        var task = new GameTaskCell()
        {
            lastInvokeMills = Time.realtimeSinceStartup + waitMills / 1000f,
            call = (GameTaskCell c) => { call(); },
            uid = key
        };
        roundTask.TryAdd(key, task);
        return task;
    }

    /// <summary>
    /// 下一刻运行某方法
    /// </summary>
    /// <param name="call"></param>
    public static void NewTask(Action call)
    {
        // Runs in the next LateUpdate. An action queued while that pass is draining the queue also
        // runs in the same pass.
        updateTask.Enqueue(call);
    }

    /// <summary>
    /// 每间隔一段时间后，运行该方法
    /// </summary>
    /// <returns>The new task.</returns>
    /// <param name="gap">Gap.</param>
    /// <param name="call">Call.</param>
    public static GameTaskCell NewRoundTask(float gap, Action<GameTaskCell> call)
    {
        // gap is given in milliseconds and stored in seconds. The first call comes one gap after
        // creation.
        key++;
        var task = new GameTaskCell()
        {
            lastInvokeMills = Time.realtimeSinceStartup + gap / 1000f,
            invokeGap = gap / 1000f,
            call = call,
            roundTask = true,
            uid = key
        };
        roundTask.TryAdd(key, task);
        return task;
    }

    private long openPageSec;
    public static Action escapeAction;

    private void LateUpdate()
    {
        while (updateTask.TryDequeue(out Action action))
        {
            if (action != null) action();
        }

        var cnt = roundTask.Values.Count;
        if (cnt > 0)
        {
            // Works on a snapshot, so tasks added by callbacks during this frame are first checked
            // next frame.
            List<GameTaskCell> list = new List<GameTaskCell>(roundTask.Values);
            for (int i = 0; i < cnt; i++)
            {
                var curTask = list[i];
                if (curTask.end)
                {
                    roundTask.TryRemove(curTask.uid, out _);
                    continue;
                }

                if (Time.realtimeSinceStartup < curTask.lastInvokeMills)
                    continue;
                curTask.call(curTask);
                if (!curTask.roundTask)
                {
                    roundTask.TryRemove(curTask.uid, out _);
                    continue;
                }

                // The next due time counts from this frame, not from the previous due time, so
                // late frames push the schedule back. For example, a 1000 ms task that runs at
                // 2.03 s is next due at 3.03 s. A task runs at most once per frame.
                curTask.lastInvokeMills = Time.realtimeSinceStartup + curTask.invokeGap;
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            escapeAction?.Invoke();
        }
    }
}
