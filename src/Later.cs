/*
 * Queues actions to run a fixed number of frames later, all in one shared static list of (due
 * frame, action) pairs. Run stamps each action with its due frame. Destroy wraps Unity object
 * destruction in such an action. Tick runs whatever is due and is called once per frame;
 * Tick(true) runs everything still pending.
 */
namespace TreeDistance;

using System;
using System.Collections.Generic;
using UnityEngine;

// Defers cleanup actions by a couple of frames; Tick(true) runs everything still pending.
internal static class Later
{
    public const int Frames = 2;

    private static readonly List<KeyValuePair<int, Action>> Items = new List<KeyValuePair<int, Action>>();

    public static void Run(Action action)
    {
        if (action == null)
        {
            return;
        }

        // Example: queued on frame 100, the key is 102, so the first Tick at frameCount 102 or
        // later runs it.
        Items.Add(new KeyValuePair<int, Action>(Time.frameCount + Frames, action));
    }

    public static void Destroy(UnityEngine.Object o)
    {
        if (o == null)
        {
            return;
        }

        Run(() =>
        {
            // The object may have been destroyed by other code during the wait; Unity's null check
            // catches that.
            if (o != null)
            {
                UnityEngine.Object.Destroy(o);
            }
        });
    }

    public static void Tick(bool all = false)
    {
        if (Items.Count == 0)
        {
            return;
        }

        int frame = Time.frameCount;
        List<Action> due = null;
        // Walking backwards lets RemoveAt drop an item without shifting the ones not yet visited.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            if (!all && Items[i].Key > frame)
            {
                continue;
            }

            (due ?? (due = new List<Action>())).Add(Items[i].Value);
            Items.RemoveAt(i);
        }

        if (due == null)
        {
            return;
        }

        // due was filled in reverse, so reverse iteration runs the actions in the order they were
        // queued; a throwing action is logged and the rest still run.
        for (int i = due.Count - 1; i >= 0; i--)
        {
            try
            {
                due[i]();
            }
            catch (Exception e)
            {
                Plugin.WarnOnce("later", "Freeing an old far-tree resource failed: " + e.Message);
            }
        }
    }
}
