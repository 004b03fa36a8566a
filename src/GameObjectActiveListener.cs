/*
 * Lets a callback hear when a GameObject is enabled (true) or disabled (false). A relay component
 * is added on first use and reused after that.
 */
using System;
using UnityEngine;

public class GameObjectActiveListener : MonoBehaviour
{
    private Action<bool> enableEvent;

    public void ListenEnableDisableEvent(Action<bool> a)
    {
        // Replaces any earlier callback, so each GameObject keeps only one listener.
        enableEvent = a;
    }

    private void OnEnable()
    {
        enableEvent?.Invoke(true);
    }

    private void OnDisable()
    {
        enableEvent?.Invoke(false);
    }
}

public static class _GameObjectActiveListener
{
    public static void ListenActiveEvent(this GameObject obj, System.Action<bool> active)
    {
        var listener = obj.GetComponent<GameObjectActiveListener>();
        if (listener == null)
        {
            // On an active object, Unity runs OnEnable inside AddComponent, before the callback is
            // set, so that first true is not delivered.
            listener = obj.AddComponent<GameObjectActiveListener>();
        }
        listener.ListenEnableDisableEvent(active);
    }
    
    public static void ListenActiveEvent(this Transform obj, System.Action<bool> active)
    {
        ListenActiveEvent(obj.gameObject, active);
    }
}
