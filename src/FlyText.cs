/*
 * Shows short floating text labels above this object. Each label comes from a static pool shared
 * by every FlyText instance, or is instantiated from the prefab when the pool is empty. The label
 * is punched, faded and moved, then deactivated and put back in the pool when its move tween
 * completes.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class FlyText : MonoBehaviour
{
    public Transform textPrefab;
    public Transform parent;

    private static Queue<Text> textPool = new Queue<Text>();

    private static Vector3 textPunchScale = Vector3.one * 0.012f;

    private Text GetHitText()
    {
        if (textPool == null || parent == null) return null;
        // Skips pooled labels whose GameObject was destroyed, since Unity's overloaded == makes
        // those compare equal to null.
        while (textPool.Count > 0 && textPool.Peek() == null)
            textPool.Dequeue();
        if (textPool.Count > 0)
        {
            var curText = textPool.Dequeue();
            curText.gameObject.SetActive(true);
            curText.transform.SetParent(parent);
            return curText;
        }
        return Instantiate(textPrefab, parent).GetComponent<Text>();
    }

    /// <summary>
    ///     回收飘字
    /// </summary>
    /// <param name="text">Text.</param>
    public void PutHitText(Text text)
    {
        text.gameObject.SetActive(false);
        textPool.Enqueue(text);
    }

    public void TextFly(string line, Color color)
    {
        var curText = GetHitText();
        curText.text = line;
        // Assigning the full color also restores the alpha that an earlier fade lowered on a
        // reused label.
        curText.color = color;
        var movePos = transform.localPosition;
        movePos.y += 10f;
        curText.transform.localPosition = movePos;

        movePos.y += 40f;
        movePos.x += 20;
        // Timeline for a 0.8 s duration: the punch lasts 0.24 s, then the 0.48 s fade ends at 0.72
        // s. Both finish before the 0.8 s move completes and recycles the label.
        var duration = 0.8f;
        Tween punchTween = null;
        punchTween = (curText.transform.DOPunchScale(textPunchScale, 0.3f * duration, 10, 1).SetRecyclable())
            .OnComplete(() =>
            {
                punchTween?.Kill();
                Tween fadeTween = null;
                fadeTween = curText.DOFade(0.001f, 0.6f * duration).SetRecyclable().OnComplete(() =>
                {
                    fadeTween?.Kill();
                });
            });
        Tween moveTween = null;
        moveTween = (curText.transform.DOLocalMove(movePos, duration).SetRecyclable())
            .OnComplete(() =>
            {
                moveTween?.Kill();
                PutHitText(curText);
            });
    }
}
