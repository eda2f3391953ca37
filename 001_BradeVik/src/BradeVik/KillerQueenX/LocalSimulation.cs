/*
 * Runs the authoritative Game in-process and buffers incoming server commands per sending actor
 * until the next tick. ReceiveCommands deserializes a batch into a pooled list and queues it under
 * the sender's actor number. Tick hands every queued batch to the game, advances it, and returns
 * all lists to the pool, so commands that arrive after a Tick wait for the next one.
 */
using System.Collections.Generic;
using GameLogic;
using GameLogic.Utility;
using GameLogic.Interfaces;
using GameLogic.ServerCommands;
using BradeVik.KillerQueenX.Utility;

namespace BradeVik.KillerQueenX
{
    using UnityEngine;

    public class LocalSimulation
    {
        public Game game;

        /// <summary>
        /// Per actor, the command batches in arrival order; an actor's entry is created when its
        /// first batch arrives and its key stays after the batches are cleared.
        /// </summary>
        public Dictionary<int, List<List<ServerCommand>>> serverCommandsBySender
        {
            get; private set;
        }

        private ServerCommandSerializer serverCommandSerializer = new ServerCommandSerializer();
        private ObjectPool<List<ServerCommand>> serverCommandPool = ObjectPoolFactory.Create<List<ServerCommand>>();

        
        public LocalSimulation()
        {
            this.serverCommandsBySender = new Dictionary<int, List<List<ServerCommand>>>();

            this.game = new Game(new Utility.Logger("Server"), GamePlatform.Instance, GameManager.GMInstance.stringSanitizer, false /* server */);
        }

        public void RemoveActor(int actorNr)
        {
            this.game.RemoveActor(actorNr, false);
            this.serverCommandsBySender[actorNr].Clear();
        }

        public void ReceiveCommands(BitStreamReader bitStreamReader, int actorNr)
        {
            // The list comes from the pool and is owned by the queue until ClearInputQueue frees
            // it.
            var commands = serverCommandPool.New();
            serverCommandSerializer.Deserialize(bitStreamReader, commands);
            QueueInput(commands, actorNr);
        }

        /// <summary>
        /// Commands are processed before the game ticks, so a batch takes effect on the first tick
        /// after it is queued; the return value is always null.
        /// </summary>
        public GameState Tick(float dT)
        {
            this.game.ProcessCommands(this.serverCommandsBySender);
            this.game.Tick(dT);
            this.ClearInputQueue();
            return null;
        }

        public void EndFrame()
        {
            // Client commands produced by the game are discarded here, so anything that should
            // collect them must do so before EndFrame.
            game.ClearClientCommands();
        }

        private void QueueInput(List<ServerCommand> inputCommands, int actorNr)
        {
            if (!this.serverCommandsBySender.ContainsKey(actorNr))
            {
                var sender = new List<List<ServerCommand>>();
                this.serverCommandsBySender[actorNr] = sender;
            }
            this.serverCommandsBySender[actorNr].Add(inputCommands);
        }

        private void ClearInputForActor(int actorNr)
        {
            foreach (var msg in this.serverCommandsBySender[actorNr])
            {
                this.serverCommandPool.Free(msg);
            }
            this.serverCommandsBySender[actorNr].Clear();
        }

        private void ClearInputQueue()
        {
            foreach (List<List<ServerCommand>> commandSets in this.serverCommandsBySender.Values)
            {
                foreach (List<ServerCommand> commandSet in commandSets) {
                    // Each batch goes back to the pool before the per-actor list is emptied, so
                    // the next ReceiveCommands can reuse it.
                    this.serverCommandPool.Free(commandSet);
                }
                commandSets.Clear();
            }
        }
    }
}
