using System.Collections.Generic;
using GameLogic;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;

namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// A client's link to the simulation: LocalNetworkManager for a match in this process,
    /// RemoteNetworkManager for a game server reached through NetLib.
    /// </summary>
    public interface INetworkManager
    {
        int actorNr { get; set; }
        bool connected { get; }

        void SetNickname(string nickname);
        void SendCommand(ServerCommand command, SendCommandFlags flags);
        void SendCommands(List<ServerCommand> commands, SendCommandFlags flags);
        void AdvanceTime(float dT);
        void DispatchServerCommands();
        bool ReceiveGameState(Game game, List<ClientCommand> clientCommands);
        NetChannelError PeekLastError();
        NetChannelError GetLastError();
        void Disconnect();
    }
}
