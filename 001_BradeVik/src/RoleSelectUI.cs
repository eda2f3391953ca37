using System.Collections.Generic;
using BradeVik.KillerQueenX;
using UnityEngine;
using static GameLogic.Player;

/// <summary>
/// The role select screen (UIManager's RoleSelect) before matchmaking: each party member picks worker, either or
/// queen. A player alone gets the single layout; a party gets a row per member, of which this client's own players
/// answer its input and the others follow the party's role updates. Once every member has confirmed, the party leader
/// goes on to find the match with the roles picked.
/// </summary>
public class RoleSelectUI : MonoBehaviour
{
    // Worker, Either and Queen.
    [SerializeField]
    private GameObject roles;
    // A row per party member, each with its Roles (as above), Spotlight and Name/Shadow/Top.
    [SerializeField]
    private Transform partyRows;

    private GameManager gameManager;
    private PartyManager partyManager;
    private List<PartyMember> members = new List<PartyMember>();
    private List<RoleSelectionControl> controls = new List<RoleSelectionControl>();
    private bool findingMatch;

    void Start()
    {
        gameManager = GameManager.GMInstance;
        partyManager = gameManager.partyManager;
        string userId = gameManager.platformClient.GetAccount().userId;
        members.AddRange(partyManager.GetActiveParty().partyMembers);
        for (int i = 0; i < members.Count; i++)
        {
            PartyMember member = members[i];
            RoleSelectionControl control = members.Count == 1
                ? new RoleSelectionControl(RoleSelectionControl.Type.Single, roles, member.displayName, new ID(0, member.inputId), true)
                : new RoleSelectionControl(RoleSelectionControl.Type.Multi, partyRows.GetChild(i).Find("Roles").gameObject, member.displayName, new ID(0, member.inputId), member.userId == userId, i);
            control.SetSelection(member.preferredRole, false);
            controls.Add(control);
        }
        partyManager.OnPartyUpdated += PartyUpdated;
    }

    void OnDestroy()
    {
        partyManager.OnPartyUpdated -= PartyUpdated;
        controls.ForEach(control => control.OnDestroy());
    }

    /// <summary>
    /// Left and right move a local player's pick, which the party sees; Accept confirms it as its role's button
    /// does.
    /// </summary>
    void Update()
    {
        InputManager inputManager = gameManager.inputManager;
        string userId = gameManager.platformClient.GetAccount().userId;
        foreach (InputManager.PlayerMap player in inputManager.ActivePlayers())
        {
            int index = members.FindIndex(member => member.userId == userId && member.inputId == player.inputId);
            if (index < 0 || !UIManager.Instance.CanInteract)
            {
                continue;
            }
            RoleSelectionControl control = controls[index];
            bool right = inputManager.GetButtonDown(player, InputButton.Horizontal);
            bool left = inputManager.GetNegativeButtonDown(player, InputButton.Horizontal);
            if (!control.confirmed && (right || left))
            {
                if (right)
                {
                    control.MoveRight();
                }
                else
                {
                    control.MoveLeft();
                }
                partyManager.UpdateRole(player.inputId, control.preferredRole, false);
            }
            else if (inputManager.GetButtonDown(player, InputButton.Accept))
            {
                control.roles[control.currentRoleIndex].GetComponent<Role>().Submit();
            }
            control.CheckTimeSinceLastInput(right || left);
        }
    }

    void PartyUpdated(Party party)
    {
        bool allConfirmed = true;
        foreach (PartyMember member in party.partyMembers)
        {
            int index = members.FindIndex(m => m.playerId == member.playerId);
            if (index >= 0 && member.userId != gameManager.platformClient.GetAccount().userId)
            {
                controls[index].SetSelection(member.preferredRole, member.preferredRoleSelected);
            }
            allConfirmed &= member.preferredRoleSelected;
        }
        if (allConfirmed && partyManager.isPartyLeader && !findingMatch)
        {
            findingMatch = true;
            UIManager.Instance.StartFindMatchmakerMatch();
        }
    }
}
