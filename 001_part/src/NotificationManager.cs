using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD notifications: a picture with a line of text. AddNotification queues one; up to maxVisible
/// are shown at a time, in the order they were added, each for its duration (defaultDuration when
/// none is given), after which its panel is removed and the next queued one appears. A notification
/// may bring its own panel prefab (a tutorial tip, say); otherwise notificationPrefab is used.
/// </summary>
public class NotificationManager : MonoBehaviour
{
    public GameObject notificationPrefab;
    public Transform notificationParent;
    public float defaultDuration = 3f;
    public int maxVisible = 3;

    private class Notification
    {
        public Sprite sprite;
        public string text;
        public float duration;
        public GameObject prefab;
        public GameObject shown;
        public float endTime;
    }

    private readonly Queue<Notification> queued = new Queue<Notification>();
    private readonly List<Notification> visible = new List<Notification>();

    /// <summary>Notifications waiting for room on screen.</summary>
    public int QueuedCount { get { return queued.Count; } }

    /// <summary>The texts of the notifications on screen, oldest first.</summary>
    public List<string> VisibleTexts
    {
        get
        {
            List<string> texts = new List<string>();
            for (int i = 0; i < visible.Count; i++)
            {
                texts.Add(visible[i].text);
            }
            return texts;
        }
    }

    /// <summary>
    /// A duration of zero or less means defaultDuration. sprite may be null for a text-only
    /// notification.
    /// </summary>
    public void AddNotification(Sprite sprite, string text, float duration = 0f, GameObject prefab = null)
    {
        queued.Enqueue(new Notification
        {
            sprite = sprite,
            text = text,
            duration = duration > 0f ? duration : defaultDuration,
            prefab = prefab
        });
        ShowQueued();
    }

    private void Update()
    {
        for (int i = 0; i < visible.Count; i++)
        {
            if (Time.time >= visible[i].endTime)
            {
                if (visible[i].shown != null)
                {
                    Destroy(visible[i].shown);
                }
                visible.RemoveAt(i);
                i--;
            }
        }
        ShowQueued();
    }

    private void ShowQueued()
    {
        while (visible.Count < Mathf.Max(1, maxVisible) && queued.Count > 0)
        {
            Notification notification = queued.Dequeue();
            notification.endTime = Time.time + notification.duration;
            Debug.Log("[NOTIFICATION] " + notification.text);

            GameObject prefab = notification.prefab != null ? notification.prefab : notificationPrefab;
            if (prefab != null)
            {
                Transform parent = notificationParent != null ? notificationParent : transform;
                GameObject shown = Instantiate(prefab, parent, false);
                Image image = shown.GetComponentInChildren<Image>();
                if (image != null)
                {
                    image.sprite = notification.sprite;
                    image.gameObject.SetActive(notification.sprite != null);
                }
                TMP_Text tmp = shown.GetComponentInChildren<TMP_Text>();
                if (tmp != null)
                {
                    tmp.text = notification.text;
                }
                else
                {
                    Text text = shown.GetComponentInChildren<Text>();
                    if (text != null)
                    {
                        text.text = notification.text;
                    }
                }
                notification.shown = shown;
            }
            visible.Add(notification);
        }
    }
}
