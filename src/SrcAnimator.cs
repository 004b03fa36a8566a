/*
 * Plays a sprite sequence on this GameObject's Image (when it has a RectTransform) or on its
 * SpriteRenderer. It steps one frame every speed FixedUpdate calls. Callbacks keyed by frame index
 * sit in keyFramePool and fire when their frame is shown. SetClips clears them, so callbacks must
 * be registered after the clips are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

internal class EventFrame
{
    public Action action;
    bool invokeDel;

    /// <summary>
    /// Returns whether the caller should drop this event after running it. A null action is logged
    /// and reported as droppable.
    /// </summary>
    public bool Invoke()
    {
        if (action == null)
        {
            Debug.LogError("empty");
            return true;
        }

        action?.Invoke();
        return invokeDel;
    }

    public static EventFrame Get(Action action, bool del = true)
    {
        return new EventFrame {action = action, invokeDel = del};
    }
}

/// <summary>
/// 帧动画,序列帧动画
/// </summary>
public class SrcAnimator : MonoBehaviour
{
    private bool loop = true;
    private Image image;
    private SpriteRenderer render;
    private Sprite[] clips;
    private int clipsCount;
    public float speed = 1f;
    public string path;
    private Dictionary<int, EventFrame> keyFramePool = new Dictionary<int, EventFrame>();

    public void Loop(bool loop)
    {
        this.loop = loop;
    }

    private void setSprite(Sprite sp)
    {
        if (image != null) image.sprite = sp;
        if (render != null) render.sprite = sp;
    }

    private bool inited;

    /// <summary>
    /// Runs only once. It picks Image when a RectTransform is present and SpriteRenderer otherwise,
    /// adding the component if it is missing. Both Awake and SetClips call it, so either one can
    /// come first.
    /// </summary>
    private void InitState()
    {
        if (inited) return;
        inited = true;
        if (GetComponent<RectTransform>() != null)
        {
            image = gameObject.GetComponent<Image>();
            if (image == null)
            {
                image = gameObject.AddComponent<Image>();
            }
        }
        else
        {
            render = gameObject.GetComponent<SpriteRenderer>();
            if (render == null)
            {
                render = gameObject.AddComponent<SpriteRenderer>();
            }
        }
    }

    void Awake()
    {
        InitState();
    }

    public SrcAnimator SetSpeed(float secFrame)
    {
        // speed counts FixedUpdate steps per frame. SetSpeed(10) gives 50 / 10 = 5 steps, which is
        // ten frames per second at Unity's default 0.02 s fixed timestep.
        speed = 50 / secFrame;
        return this;
    }

    public SrcAnimator SetPath(string path)
    {
        this.path = path;
        return this;
    }

    public void OnComplete(Action a, bool endDel = true)
    {
        if (clips == null || clips.Length == 0)
        {
            Debug.LogWarning("frame img length is 0,so this event is happened now");
            if (a != null) a();
            return;
        }

        // Registers on the last index, so with looping on it fires at the end of every pass unless
        // endDel drops it after the first.
        OnEvent(clipsCount - 1, a, endDel);
    }

    public SrcAnimator SetClips(IEnumerable<Sprite> clips, int speed = 0, bool loop = true)
    {
        InitState();
        clipsCount = 0;
        if (clips == null || UtilsExtend.Count(clips) == 0)
        {
            this.clips = null;
            keyFramePool.Clear();
            return this;
        }

        this.clips = clips.ToArray();
        clipsCount = this.clips.Length;
        if (clipsCount > 0)
            setSprite(this.clips[0]);
        else
            Debug.LogError("clips length is 0");
        // A speed of 0 picks two steps per clip. For example, 8 clips show a new frame every 16
        // fixed steps, so one pass takes 128 steps.
        if (speed == 0)
            this.speed = clips != null ? clipsCount * 2 : 10;
        else
            SetSpeed(speed);
        this.loop = loop;
        keyFramePool.Clear();
        // curFrame restarts at 0 but timeLine is kept, so the first frame change after a swap can
        // come early.
        curFrame = 0;
        return this;
    }

    //set the size of the clips is show 
    public SrcAnimator setNativeSize(int rate = 1)
    {
        if (image != null)
        {
            image.SetNativeSize();
            image.transform.localScale = Vector3.one * rate;
        }

        if (render != null)
        {
            transform.localScale = Vector3.one * rate;
        }

        return this;
    }

    public SrcAnimator setNativeSize(Vector3 size)
    {
        if (image != null)
        {
            image.SetNativeSize();
            image.transform.localScale = size;
        }

        if (render != null)
        {
            transform.localScale = size;
        }

        return this;
    }

    //event when the special key frame is got
    public void OnEvent(int frameCnt, Action a, bool endDel = true)
    {
        if (clips == null || clips.Length == 0)
        {
            Debug.LogWarning("frame img length is 0,so this event is happened now");
            if (a != null) a();
            return;
        }

        // A callback already registered at that frame is fired right away, then replaced by the
        // new one.
        if (keyFramePool.ContainsKey(frameCnt))
        {
            keyFramePool[frameCnt]?.Invoke();
            keyFramePool.Remove(frameCnt);
        }

        // Frame indices outside 0..clipsCount-1 never match curFrame, so events registered there
        // never fire.
        keyFramePool[frameCnt] = EventFrame.Get(a, endDel);
    }

    private void OnDestroy()
    {
        keyFramePool.Clear();
    }

    float timeLine = 0;
    private int curFrame;

    void FixedUpdate()
    {
        if (clips == null || clipsCount <= 0) return;
        timeLine += 1;
        if (timeLine >= speed)
        {
            timeLine = 0;

            setSprite(clips[curFrame]);
            if (keyFramePool.TryGetValue(curFrame, out EventFrame frameEvent))
            {
                if (frameEvent.Invoke())
                {
                    keyFramePool.Remove(curFrame);
                }
            }

            // After the last frame, looping wraps to 0. Without looping, curFrame stays on the
            // last index, which keeps being shown and keeps matching its event every speed steps.
            if (curFrame >= (clipsCount - 1))
            {
                if (loop) curFrame = 0;
                else curFrame = clipsCount - 1;
            }
            else curFrame++;
        }
    }
}
