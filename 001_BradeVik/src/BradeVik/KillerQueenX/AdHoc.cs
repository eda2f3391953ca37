/*
 * Declares the inspector-wired references and runtime state for a UI view that lists rooms,
 * spawning pooled room entries under a scroll parent, plus an error record; this class body
 * defines fields only and no methods.
 */
using MiteVik;
using GameLogic.Utility;
using GameLogic.WebService;
using GameLogic.WebService.Model;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace BradeVik.KillerQueenX
{
    public class AdHoc : UIView
    {
        [SerializeField] DropShadowText roomsText;
        [SerializeField] AdHoc_Room adHocRoomPrefab;
        [SerializeField] Transform scrollParent;
        [SerializeField] Button createRoomButton;
        [SerializeField] CanvasGroup canvasGroup;
        [SerializeField] CancelContainer cancelContainer;
        [SerializeField] GameObject findingRoomObj;
        [SerializeField] GameObject roomObj;

        GameManager gameManager;
        AvatarManager avatarManager;
        InputManager inputManager;
        PartyManager partyManager;
        /// <summary>
        /// Pool that the room entries built from adHocRoomPrefab are drawn from.
        /// </summary>
        ObjectPool<AdHoc_Room> adhocRoomPool;
        /// <summary>
        /// Starts true, so the view accepts input from the moment it exists.
        /// </summary>
        bool canInteract = true;
        Error error;

        /// <summary>
        /// Error record: a message plus two independent flags, fatal and rescan.
        /// </summary>
        public struct Error
        {
            public string message;
            public bool fatal;
            public bool rescan;
        }
    }

}
