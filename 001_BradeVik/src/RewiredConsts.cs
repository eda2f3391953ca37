// The client names the same Rewired action ids under several classes; all of them are this table.
global using InputButton = RewiredConsts.Action;
global using GameInputActions = RewiredConsts.Action;
global using GameInput = RewiredConsts.Action;

/// <summary>
/// The ids of the Rewired actions the client reads, as in the Rewired input data
/// (Resources/Rewired/InputData.json), which gives each action its category and binds keys to it.
/// </summary>
public static class RewiredConsts
{
    public static class Action
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;
        public const int Accept = 2;
        public const int Dash = 3;
        public const int Act0 = 4;
        public const int AcceptHold = 5;
        public const int DashHold = 6;
        public const int ChargeHold = 7;
        public const int Cancel = 8;
        public const int Start = 9;
        public const int CycleTab = 10;
        public const int HiveTunnelHold = 11;
        public const int AlertMenu = 12;
        public const int AlertUp = 13;
        public const int AlertRight = 14;
        public const int AlertDown = 15;
        public const int AlertLeft = 16;
        public const int EmoteMenu = 17;
        public const int EmoteTop = 18;
        public const int EmoteRight = 19;
        public const int EmoteBottom = 20;
        public const int EmoteLeft = 21;
        public const int LeftShoulder = 22;
        public const int RightShoulder = 23;
        public const int Dive = 24;
        public const int Morph = 25;
        public const int ThrowBerry = 26;
        public const int GiveBerry = 27;
        public const int DropBerry = 28;

        public const int Back = 30;
        public const int FriendsList = 31;
        public const int LeaveParty = 32;
        public const int UIBack = 33;
        public const int PageTabLeft = 34;
        public const int PageTabRight = 35;
    }
}
