/*
 * Picks which simulation tick an entity's visuals should follow and hands it to an
 * EntityInterpolater, which reports the frame and render time to draw. The constructor sizes the
 * interpolator's buffer from the client's input-delay and lead-frame settings. Each GetNext call
 * takes its tick from one of three sources: the client's own sim tick for local control, the
 * owning actor's acknowledged tick for a remote player, or the server actor's tick otherwise. It
 * keeps the previous frame and render time beside the new ones.
 */
using UnityEngine;
using GameLogic.Utility;
using System;

namespace BradeVik.KillerQueenX {
    public class EntityInterpolatorState {
        public EntityInterpolater entityInterpolator;
        public bool isLocalControlled;
        public bool isPlayerControlled;
        /// <summary>
        /// Starts at -1; MatchClient skips UpdateState for any state whose actorNr is still -1.
        /// </summary>
        public int actorNr = -1;

        private int leadFrames;
        private int framesOfInputDelay;

        public int currentFrame;
        public float currentRenderTime;
        public int lastFrame;
        public float lastRenderTime;

        public EntityInterpolatorState(bool isLocalControlled, bool isPlayerControlled, int actorNr) {
            framesOfInputDelay = GameLogic.Game.gameConfiguration.clientParams.inputDelayFrames;
            leadFrames = GameLogic.Game.gameConfiguration.clientParams.interpolationLeadFrames;

            this.isLocalControlled = isLocalControlled;
            this.isPlayerControlled = isPlayerControlled;
            this.actorNr = actorNr;

            currentFrame = 0;
            currentRenderTime = 0;
            lastFrame = 0;
            lastRenderTime = 0;

            int bufferSize;
            // Local control buffers one slot per delayed input frame plus the current one, never
            // fewer than one; remote entities buffer the lead frames plus one, e.g. a lead of 2
            // gives 3.
            if (this.isLocalControlled)
                bufferSize = Math.Max(this.framesOfInputDelay + 1, 1);
            else
                bufferSize = this.leadFrames + 1;

            entityInterpolator = new EntityInterpolater(bufferSize);
        }

        public void Update(MatchClient matchClient) {
            GetNext(matchClient);
        }

        public void GetNext(MatchClient matchClient) {
            var game = matchClient.gameLogic;
            uint gameTick;

            if (isLocalControlled) {
                // Local control.
                gameTick = matchClient.simTick;
                // Once simTick exceeds the input delay, a current frame at or past simTick minus
                // that delay resets the interpolator, e.g. delay 3, simTick 10 and currentFrame 7
                // or more.
                if (gameTick > framesOfInputDelay && currentFrame >= gameTick - framesOfInputDelay)
                    entityInterpolator.Reset();
            } else if (isPlayerControlled) {
                // Remote player.
                var actor = game.gameState.GetActor(actorNr);

                // If actor is not present, this our first frame.
                if (actor != null)
                    gameTick = actor.simTick;
                else
                    gameTick = 0;
            } else {
                // Remote AI.
                var actor = game.GetServerActor();
                gameTick = actor.simTick;
            }

            // The previous frame and render time are kept before GetNext overwrites them, so
            // callers can use both.
            lastFrame = currentFrame;
            lastRenderTime = currentRenderTime;

            entityInterpolator.GetNext(gameTick, out currentFrame, out currentRenderTime);
        }
    }
}
