/*
 * Base behaviour for menu panels that the UI manager shows and dismisses. Init binds the manager
 * and the panel's Animator and resets the intro and outro flags; Start and UpdateUI then select
 * the child tagged "FirstSelectable" when a controller is connected. PlayIntro and PlayOutro are
 * coroutines that either fire an animator trigger and wait for SetIntroComplete or
 * SetOutroComplete, or slide the panel one width with DOTween when there is no Animator.
 * Subclasses can override CanBeClosedByCancel, HandleInput, UpdateUI and WillDismiss.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BradeVik.KillerQueenX.Utility;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rewired;
using DG.Tweening;

namespace BradeVik.KillerQueenX
{
    public class UIView : MonoBehaviour
    {
        [HideInInspector]
        public UIManager uiManager;

        [SerializeField]
        protected Animator _animator;


        public bool hidesControllerPanel;
        public bool hidesPartyControls;

        /// <summary>
        /// Set by SetIntroComplete and SetOutroComplete; the coroutines poll them once per frame.
        /// </summary>
        private bool introComplete;
        private bool outroComplete;

        virtual public void Init()
        {
            uiManager = UIManager.Instance;
            // Replaces the serialized Animator with whatever is on this object; if there is none
            // it becomes null and the intro and outro use the slide fallback.
            _animator = GetComponent<Animator>();
            outroComplete = false;
            introComplete = false;
        }

        virtual protected void Start()
        {
            UpdateUI();
        }

        virtual public bool CanBeClosedByCancel()
        {
            return true;
        }

        virtual public void HandleInput()
        {
        }

        virtual public void UpdateUI()
        {
            if(GameManager.GMInstance.inputManager.ControllersConnected() > 0)
            {
                FindFirstSelectable();
            }
        }

        virtual public void WillDismiss() { }

        /// <summary>
        /// Every tagged descendant is selected in visit order, so the last one found ends up
        /// selected. A tagged object must have a Button or a Slider, or Select fails on null.
        /// </summary>
        public void FindFirstSelectable()
        {
            GameObjectUtil.IterateChildren(gameObject, (go) =>
            {
                if(go.tag == "FirstSelectable")
                {
                    Selectable s = go.GetComponent<Button>();
                    if(s == null)
                    {
                        s = go.GetComponent<Slider>();
                    }
                    s.Select();
                    EventSystem.current.GetComponent<EventSystem>().SetSelectedGameObject(go);
                }
            }, true);
        }

        public void DisableControllerPanel()
        {
            if(uiManager != null)
            {
                uiManager.ShowControllerPanel(false);
                uiManager.controllerPanel.ShowPartyControls(false);
            }
        }

        /// <summary>
        /// Shows the controller panel and party controls unless this view's flags hide them;
        /// DisableControllerPanel hides both regardless. Both do nothing while uiManager is null.
        /// </summary>
        public void UpdateControllerPanel()
        {
            if(uiManager != null)
            {
                uiManager.ShowControllerPanel(!hidesControllerPanel);
                uiManager.controllerPanel.ShowPartyControls(!hidesPartyControls);
            }
        }

        /// <summary>
        /// Slides the panel one width left over 0.3 seconds, keeping y; onComplete may be null.
        /// </summary>
        public void tweenMenuLeft(Action onComplete = null)
        {
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            Vector2 targetAnchorPosition = new Vector2(rt.anchoredPosition.x - rt.rect.width, rt.anchoredPosition.y);
            DOTween.To(() => rt.anchoredPosition, x => rt.anchoredPosition = x, targetAnchorPosition, .3f).OnComplete(() =>
            {
                if(onComplete != null)
                {
                    onComplete();
                }
            }).Play();
        }

        public void tweenMenuRight(Action onComplete = null)
        {
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            Vector2 targetAnchorPosition = new Vector2(rt.anchoredPosition.x + rt.rect.width, rt.anchoredPosition.y);
            DOTween.To(() => rt.anchoredPosition, x => rt.anchoredPosition = x, targetAnchorPosition, .3f).OnComplete(() =>
            {
                if(onComplete != null)
                {
                    onComplete();
                }
            }).Play();
        }

        /// <summary>
        /// If SetOutroComplete is never called, the coroutine keeps waiting and onComplete never
        /// runs. The flag is reset before the trigger so a completion left over from an earlier
        /// outro cannot end this one early.
        /// </summary>
        public IEnumerator PlayOutro(Action onComplete = null)
        {
            if(_animator != null)
            {
                outroComplete = false;
                _animator.SetTrigger("Outro");
                while(!outroComplete)
                {
                    yield return null;
                }
                TweenCompletion(onComplete);
            }
            else
            {
                // Without an animator, the panel is slid left from its current position by one
                // width, out of view. PlayIntro uses the reverse of this fallback.
                tweenMenuLeft(onComplete);
            }
            yield return null;
        }

        public void AnimateOutro()
        {
            _animator.SetTrigger("Outro");
        }

        public IEnumerator PlayIntro(Action onComplete = null)
        {
            if(_animator != null)
            {
                introComplete = false;
                _animator.SetTrigger("Intro");
                while(!introComplete)
                {
                    yield return null;
                }
                TweenCompletion(onComplete);
            }
            else
            {
                RectTransform rt = GetComponent<RectTransform>();
                // Starts fully off-screen left and slides right by one width, ending at x = 0; for
                // width 800, x goes from -800 to 0 over 0.3 seconds.
                Vector2 startPos = new Vector2(-rt.rect.width, rt.anchoredPosition.y);
                rt.anchoredPosition = startPos;

                tweenMenuRight(onComplete);
            }
            yield return null;
        }

        public void MoveMenuLeft()
        {
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x - rt.rect.width, rt.anchoredPosition.y);
        }

        public void MoveMenuRight()
        {
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x + rt.rect.width, rt.anchoredPosition.y);
        }

        public void MoveGuiPanel(Vector2 position)
        {
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            rt.anchoredPosition = position;
        }

        /// <summary>
        /// WillDismiss runs before the manager's Pop, so subclass cleanup happens first.
        /// </summary>
        public void Pop()
        {
            WillDismiss();
            uiManager.Pop();
        }

        private void TweenCompletion(Action onComplete)
        {
            if(onComplete != null)
            {
                onComplete();
            }
        }

        public void SetOutroComplete()
        {
            outroComplete = true;
        }

        public void SetIntroComplete()
        {
            introComplete = true;
        }
    }
}
