/*
 * Drives one on-screen notification through three phases: a bouncing slide toward x 759, a timed
 * pause, and a slide out to x 1200, after which it removes its data from the notification manager
 * and destroys its own GameObject. Each phase writes the current position and remaining time back
 * into the data field, so Play can resume from whatever state that data holds. Awake must run
 * before Play, because Play uses the cached RectTransform.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

namespace BradeVik.KillerQueenX
{
    public class Notification : MonoBehaviour
    {
        public NotificationManager.NotificationData data;

        public DropShadowText titleText, bodyText;

        private GameManager gameManager;
        private RectTransform rectTransform;

        private void Awake()
        {
            gameManager = GameManager.GMInstance;
            rectTransform = gameObject.GetComponent<RectTransform>();
        }

        public void Play(NotificationManager.NotificationData data)
        {
            this.data = data;
            titleText.SetText(data.title);
            bodyText.SetText(data.body);
            this.rectTransform.anchoredPosition = this.data.position;
            // After setting the anchored position, the world z is forced to 0.
            var pos = gameObject.transform.position;
            pos.z = 0f;
            gameObject.transform.position = pos;
            switch (this.data.state)
            {
                case NotificationManager.NotificationData.State.Opening:
                    // 1200 - 441 gives a target x of 759 with y unchanged; the duration is the
                    // time left, so a resumed slide finishes on schedule.
                    Vector2 target = new Vector2(1200 - 441, rectTransform.anchoredPosition.y);
                    DOTween.To(() => rectTransform.anchoredPosition, x => rectTransform.anchoredPosition = x, target, this.data.remainingTime)
                        .SetEase(Ease.OutBounce)
                        .OnUpdate(() =>
                        {
                            MoveNote(rectTransform.anchoredPosition);
                        })
                        .OnComplete(() =>
                        {
                            // Once the slide-in ends, the note holds still for 2 seconds before
                            // closing.
                            StartStationary(2f);
                        })
                        .Play();
                    break;
                case NotificationManager.NotificationData.State.Stationary:
                    StartCoroutine(StartStationaryEnumerator());
                    break;
                case NotificationManager.NotificationData.State.Closing:
                    StartClose();
                    break;
            }
        }

        void StartStationary(float delay)
        {
            data.state = NotificationManager.NotificationData.State.Stationary;
            data.remainingTime = delay;
            StartCoroutine(StartStationaryEnumerator());
        }

        System.Collections.IEnumerator StartStationaryEnumerator()
        {
            // Counts remainingTime down once per frame until it reaches zero or below.
            while (data.remainingTime > 0)
            {
                data.remainingTime -= Time.deltaTime;
                yield return null;
            }
            // The 0.5 seconds set here becomes the duration of the closing slide.
            data.remainingTime = 0.5f;
            StartClose();
        }

        void StartClose()
        {
            data.state = NotificationManager.NotificationData.State.Closing;
            // Slides horizontally to x 1200 while keeping the current y.
            DOTween.To(() => rectTransform.anchoredPosition, x => rectTransform.anchoredPosition = x, new Vector2(1200, rectTransform.anchoredPosition.y), data.remainingTime)
                .OnUpdate(() =>
                {
                    MoveNote(rectTransform.anchoredPosition);
                })
                .OnComplete(() =>
                {
                    Finish();
                })
                .Play();
        }

        void MoveNote(Vector2 position)
        {
            // Called on each tween update, so the data always reflects the note's latest position
            // and time left.
            data.position = position;
            data.remainingTime -= Time.deltaTime;
        }

        void Finish()
        {
            // The data is removed from the manager before the object is destroyed.
            GameManager.GMInstance.notificationManager.Remove(data);
            Destroy(gameObject);
        }
    }
}
