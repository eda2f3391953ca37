/*
 * Carries a player's alert or emote ping between connections, and lets the server rebroadcast it.
 * A received command is matched to the sender's entity and player, then checked against a
 * cooldown. Alerts share one cooldown per team and emotes have one per player. A command that
 * passes is copied into a new struct and queued as a ClientCommand for each human recipient.
 * Serialize fixes the field layout on the bit stream.
 */
using GameLogic.ClientCommands;
using GameLogic.Math;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace GameLogic
{
    /// <summary>
    /// type and value are plain ints so they go on the stream as 32-bit fields; type holds a cast
    /// Type and is cast back when processed.
    /// </summary>
    public struct NonVerbalCommunication
    {
        public enum Type
        {
            Alert,
            Emote
        }

        public enum Alert
        {
            GoldBase,
            BlueBase,
            Snail,
            Gate
        }

        public enum Emote
        {
            Love,
            Anger,
            Confused,
            Taunt
        }

        public int inputID;
        public int actorNr;
        public int type;
        public int value;
        public Vector2 pos;
        /// <summary>
        /// Only type comes from the argument; the other fields start at zero and pos at
        /// Vector2.zero.
        /// </summary>
        public NonVerbalCommunication(Type type)
        {
            this.inputID = 0;
            this.actorNr = 0;
            this.type = (int)type;
            this.value = 0;
            this.pos = Vector2.zero;
        }

        /// <summary>
        /// The call order fixes the layout in the stream: type, value, inputID and actorNr at 32
        /// bits each, then pos. Each field is passed by ref so the stream implementation can read
        /// or write it in place.
        /// </summary>
        public void Serialize<T>(T bs) where T : GameLogic.Utility.IBitStream
        {
            bs.SerializeInt(ref type, 32);
            bs.SerializeInt(ref value, 32);
            bs.SerializeInt(ref inputID, 32);
            bs.SerializeInt(ref actorNr, 32);
            bs.SerializeVector2(ref pos);
        }

        internal static void ProcessNonVerbalCommunication(Game game, GameLogic.ServerCommands.NonVerbalCommunicationCommand command, Actor actor)
        {
            NonVerbalCommunication nonVerbalCommunication = command.command;

            // Both lookups pair the sender's actor number with the inputID carried in the command,
            // so one connection can act for several local inputs. If either lookup fails, the
            // command is dropped.
            Entity entity = game.gameState.GetEntityByActorNr(actor.actorNr, nonVerbalCommunication.inputID);
            Player player = game.gameState.GetPlayer(actor.actorNr, nonVerbalCommunication.inputID);
            Type type = (Type)nonVerbalCommunication.type;

            if (entity != null && player != null)
            {
                GameLogic.Team.Color color = player.team;
                Team team = game.gameState.teams[TeamExtensions.Index(color)];

                // Check if communication is on cooldown
                bool send = false;
                if(type == Type.Alert) // fires for team
                {
                    float cooldown = Game.gameConfiguration.gameParams.alertDuration;
                    // A lastAlertTime of 0 counts as never sent. Example: with alertDuration 3 and
                    // the last alert at 10, a request at 12 is dropped, while one at 13 goes out
                    // and moves the time to 13.
                    if (team.lastAlertTime == 0 || game.gameState.totalTime >= team.lastAlertTime + cooldown)
                    {
                        send = true;
                        team.lastAlertTime = game.gameState.totalTime;
                    }
                }
                else // fires for player
                {
                    // Emotes check only the sender's own lastEmoteTime, so teammates do not block
                    // each other.
                    float cooldown = Game.gameConfiguration.gameParams.emoteDuration;
                    if (player.lastEmoteTime == 0 || game.gameState.totalTime >= player.lastEmoteTime + cooldown)
                    {
                        send = true;
                        player.lastEmoteTime = game.gameState.totalTime;
                    }
                }

                // Send
                if (send)
                {
                    // pos is not copied and stays at its default, and actorNr comes from the
                    // connection rather than from the client's payload.
                    NonVerbalCommunication serverNonVerbalCommunication = new NonVerbalCommunication();
                    {
                        serverNonVerbalCommunication.actorNr = actor.actorNr;
                        serverNonVerbalCommunication.inputID = nonVerbalCommunication.inputID;
                        serverNonVerbalCommunication.type = (int)type;
                        serverNonVerbalCommunication.value = nonVerbalCommunication.value;
                    }

                    // A set, so a connection with several local players gets the command queued
                    // only once.
                    HashSet<int> actorsToSend = new HashSet<int>();
                    // send to the entire team
                    for (int i = 0; i < game.gameState.playerCount; i++)
                    {
                        var p = game.gameState.players[i];
                        // AI-controlled players never receive it; an alert reaches only the
                        // sender's team and spectators, while an emote reaches every human.
                        if (!p.aiControlled)
                        {
                            if (type == Type.Alert)
                            {
                                // communicate only to the team it was sent from and any spectators
                                if (p.team == color || p.isSpectator)
                                {
                                    actorsToSend.Add(p.actorNr);
                                }
                            }
                            else
                            {
                                actorsToSend.Add(p.actorNr);
                            }
                        }
                    }
                    for (int i = 0; i < actorsToSend.Count; i++)
                    {
                        int actorNr = actorsToSend.ElementAt(i);
                        // create client command
                        ClientCommand clientCommand = new ClientCommand(actorNr, ClientCommand.Type.NonVerbalCommunication, serverNonVerbalCommunication);
                        // add command
                        game.gameState.AddClientCommand(clientCommand);
                    }
                }
            }
        }
    }
}
