/*
 * Represents one party slot icon. UpdateWithPartyMember stores the member and highlight flag and,
 * on first use, subscribes to voice-chat speaking events. The outer hex then turns a highlight
 * color while that member speaks and back to white when they stop. CheckHasImage tells the
 * animator whether a sprite is assigned.
 */
using System;
using BradeVik.KillerQueenX.Utility;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BradeVik.KillerQueenX
{
	using Rewired;
	public class FindMatchPlayerHexIcon : MonoBehaviour
	{
		Color speakingHighlightColor = (Color)new Color32(38, 223, 255, 255);
		public Image playerImage;
        [SerializeField]
        private Animator _animator;
		bool _isHighlighted;
		public event EventHandler SpriteChanged;

		public bool isHighlighted
		{
			get
			{
				return _isHighlighted;
			}
			set
			{
				_isHighlighted = value;
			}
		}
		
		public PartyMember partyMember = null;
		public Image outterHexImage;
		[HideInInspector]
		public TextMeshProUGUI nameTextMesh;
        /// <summary>
        /// Tracks the one-time subscription, so repeated updates add no duplicate handlers and
        /// OnDestroy only unsubscribes what was added.
        /// </summary>
        bool subscribedToSpeaking;

        void OnDestroy()
        {
            if (subscribedToSpeaking)
            {
                GameManager.GMInstance.voiceChatManager.OnVoiceSessionMemberSpeaking -= HighlightSpeaking;
            }
        }

        public void UpdateWithPartyMember (PartyMember partyMember, bool isHighlighted)
		{
            if (!subscribedToSpeaking)
            {
                GameManager.GMInstance.voiceChatManager.OnVoiceSessionMemberSpeaking += HighlightSpeaking;
                subscribedToSpeaking = true;
            }
            this.partyMember = partyMember;

			this.isHighlighted = isHighlighted;
		}

        void HighlightSpeaking(string userId, bool speaking)
        {
            // Events for any other user, or events that arrive before a member is assigned, are
            // ignored.
            if (partyMember != null && userId == partyMember.userId)
            {
                if (speaking)
                    outterHexImage.color = speakingHighlightColor;
                else
                    outterHexImage.color = Color.white;
            }
        }

        public void CheckHasImage()
        {
            if (_animator != null)
            {
                _animator.SetBool("HasProfile", playerImage.sprite != null);
            }
        }
	}
}
