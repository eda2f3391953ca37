/*
 * Relays loading milestones to subscribers and holds a queue of text messages, with both gated by
 * an enabled flag that starts off. While the manager is disabled, events are dropped, messages are
 * not queued and dequeuing returns null. Disable also empties the queue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LoadingEventManager
{
    #region ENUMS
    public enum LoadEvent
    {
        AssetsLoadedShared,
        AssetsLoadedPlayerSprites,
        AssetsLoadedMain,
        LoginComplete,
        VoiceSetupComplete
    }

    public delegate void LoadingEventReceived(LoadEvent e);
    #endregion

    #region EVENTS
    /// <summary>
    /// Starts with an empty handler, so raising the event works with no subscribers.
    /// </summary>
    public event LoadingEventReceived OnLoadEvent = (LoadEvent e) => { };
    #endregion

    private Queue<string> messageQueue = new Queue<string>();
    private bool enabled;


    public void SendEvent(LoadEvent e)
    {
        if (Enabled() && OnLoadEvent != null)
        {
            OnLoadEvent(e);
        }
    }

    public void QueueMessage(string message)
    {
        if (Enabled())
        {
            messageQueue.Enqueue(message);
        }
    }

    public bool HasMessagesRemaining()
    {
        return Enabled() && messageQueue.Count > 0;
    }

    public string DequeueMessage()
    {
        string message = null;

        // Returns null instead of throwing when the queue is empty or the manager is disabled.
        if (HasMessagesRemaining())
        {
            message = messageQueue.Dequeue();
        }

        return message;
    }

    public bool Enabled()
    {
        return enabled;
    }

    public void Enable()
    {
        enabled = true;
    }

    public void Disable()
    {
        messageQueue.Clear();
        enabled = false;
    }
}
