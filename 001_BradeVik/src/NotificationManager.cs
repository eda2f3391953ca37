using System.Collections.Generic;
using BradeVik.KillerQueenX;
using UnityEngine;

/// <summary>
/// Pop-up notifications in the corner of the screen. Each one is kept as data while it shows; its
/// view (the Notification prefab) slides in, waits and slides out, then calls Remove. Views live
/// under one root object that survives scene loads.
/// </summary>
public class NotificationManager
{
    public class NotificationData
    {
        public enum State
        {
            Opening,
            Stationary,
            Closing
        }

        public string title;
        public string body;
        public Vector2 position;
        public float remainingTime;
        public State state;
    }

    private const string NotificationPrefabPath = "Assets/Prefabs/UI/Notification.prefab";
    /// <summary>
    /// Views start off screen at this x and slide in; each shown notification stacks one
    /// NotificationHeight lower than the one before.
    /// </summary>
    private const float StartX = 1200f;
    private const float NotificationHeight = 100f;
    private const float OpeningTime = 0.5f;

    private List<NotificationData> notifications = new List<NotificationData>();
    private GameObject root;

    /// <summary>
    /// Runs on every scene load; creates the root for the views once.
    /// </summary>
    public void Initialize()
    {
        if (root == null)
        {
            root = new GameObject("Notifications");
            Object.DontDestroyOnLoad(root);
        }
    }

    public void ShowNotification(string title, string body)
    {
        NotificationData data = new NotificationData();
        data.title = title;
        data.body = body;
        data.state = NotificationData.State.Opening;
        data.remainingTime = OpeningTime;
        data.position = new Vector2(StartX, -NotificationHeight * notifications.Count);
        notifications.Add(data);

        Debug.Log("Notification: " + title + " - " + body);

        // Without the prefab's view the notification is only kept as data until it is removed.
        GameObject prefab = GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("Notification", NotificationPrefabPath);
        if (root != null && prefab != null && prefab.GetComponent<Notification>() != null)
        {
            Object.Instantiate(prefab, root.transform).GetComponent<Notification>().Play(data);
        }
        else
        {
            Remove(data);
        }
    }

    public void Remove(NotificationData data)
    {
        notifications.Remove(data);
    }
}
