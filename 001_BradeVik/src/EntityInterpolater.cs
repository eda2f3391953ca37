/*
 * Turns an entity's recorded history into the state to render. GetNext advances a client clock
 * once per frame and derives the rendered frame, leadFrames ticks behind the frameCount passed in.
 * Interpolate then finds the history entries around that frame and blends position and size
 * between them. Reset zeroes the clock, so the next GetNext reseeds it from frameCount. Because
 * this is a struct, copies do not share the clock, so GetNext must run on the stored instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameLogic;
using GameLogic.Math;
using GameLogic.Utility;

/// Copies our current authoratative client state into lerped state for rendering.
public struct EntityInterpolater
{
    /// <summary>
    /// How many ticks rendering stays behind frameCount, and how far the clock may drift before it
    /// snaps back.
    /// </summary>
    public int leadFrames;
    /// <summary>
    /// Client clock in seconds; zero means not yet seeded.
    /// </summary>
    public float clientTime;
    uint lastFrameCount;

    /// <summary>
    /// Twice the larger of the input delay and the interpolation lead. For example, a delay of 3
    /// and a lead of 5 give a history length of 10.
    /// </summary>
    public static int EntityHistoryLengthRequired()
    {
        int inputDelayFrames = GameLogic.Game.gameConfiguration.clientParams.inputDelayFrames;
        int interpolationLeadFrames = GameLogic.Game.gameConfiguration.clientParams.interpolationLeadFrames;
        int length = Math.Max(inputDelayFrames, interpolationLeadFrames) * 2;
        return length;
    }
    uint GetLatestSimTick(EntityHistory entityHistory)
    {
        uint latestFrame = 0;
        if (entityHistory.count > 0)
        {
            latestFrame = entityHistory.latestEntry.simTick;
        }
        
        return latestFrame;
    }
    EntityHistory.Entry[] HistoryBuffer(EntityHistory entityHistory)
    {
        return entityHistory.GetItems();
    }
    public EntityInterpolater(int leadFrames)
    {
        this.leadFrames = leadFrames;
        this.clientTime = 0.0f;
        this.lastFrameCount = 0;
    }
    EntityHistory.Entry GetEntityState(EntityHistory entityHistory, int index)
    {
        EntityHistory.Entry state = null;
        if (index >= 0 && index < entityHistory.count)
        {
            state = HistoryBuffer(entityHistory)[index];
        }

        return state;
    }
    struct LerpFrames
    {
        public EntityHistory.Entry fromState, toState;
    }
    LerpFrames? GetFrames(EntityHistory entityHistory, int frameIndex)
    {
        EntityHistory.Entry latestState = entityHistory.latestEntry;
        if (latestState == null)
        {
            return null;
        }

        // Expected position of the wanted tick if the entries hold consecutive ticks ending at the
        // latest one. For example, with count 10 and latest tick 100, frame 97 gives index 6.
        int index = entityHistory.count - (int)(latestState.simTick - frameIndex) - 1;

        if (index < 0 || index > entityHistory.count)
        {
            return null;
        }

        EntityHistory.Entry fromState = null, toState = null;

        bool foundFrames = false;
        // Walks from the guessed index toward an entry at or before the frame, paired with the
        // next later entry. The loop requires index + 1 < count, so the last entry is only ever
        // reached as a neighbour, never as thisState.
        while(!foundFrames && index >= 0 && index + 1 < entityHistory.count)
        {
            EntityHistory.Entry thisState = GetEntityState(entityHistory, index);
            if (thisState == null)
                break;
            if (thisState.simTick == frameIndex)
            {
                fromState = thisState;
                EntityHistory.Entry nextState = GetEntityState(entityHistory, index + 1);
                if (nextState != null && nextState.simTick > frameIndex)
                {
                    toState = nextState;
                }
                foundFrames = true;
            }
            else if(thisState.simTick > frameIndex)
            {
                EntityHistory.Entry prevState = GetEntityState(entityHistory, index-1);
                if (prevState != null && prevState.simTick <= frameIndex)
                {
                    fromState = prevState;
                    toState = thisState;
                    foundFrames = true;
                }
                else
                {
                    index--;
                }
            }
            else if(thisState.simTick < frameIndex)
            {
                EntityHistory.Entry nextState = GetEntityState(entityHistory, index + 1);
                if (nextState != null && nextState.simTick > frameIndex)
                {
                    fromState = thisState;
                    toState = nextState;
                    foundFrames = true;
                }
                else
                {
                    index++;
                }
            }
        }

        if (fromState != null)
        {
            LerpFrames lerp = new LerpFrames();
            lerp.fromState = fromState;
            if (toState != null)
            {
                lerp.toState = toState;
            }
            else
            {
                // With no later entry, both ends are the same state, so Interpolate shows it
                // without blending.
                lerp.toState = lerp.fromState;
            }
            return lerp;
        }
        return null;
    }
    /// <summary>
    /// Example: clientTime 2.51 s and a lead of 3 ticks give 2.51 − 0.05 = 2.46 s, which is 147.6
    /// ticks, truncated to frame 147.
    /// </summary>
    void CalculateCurrentFrame(out float currentRenderingTime, out int currentFrame)
    {
        currentRenderingTime = this.clientTime - leadFrames * 0.016666668f;
        float time = currentRenderingTime / 0.016666668f;
        currentFrame = (int)time;
    }

    public void GetNext(uint frameCount, out int currentFrame, out float currentRenderingTime)
    {
        if (this.clientTime == 0.0f)
        {
            this.clientTime = frameCount * 0.016666668f;
        }
        else
        {
            // After seeding, the clock follows Unity's real frame time instead of counting ticks.
            this.clientTime += UnityEngine.Time.deltaTime;
        }

        CalculateCurrentFrame(out currentRenderingTime, out currentFrame);
        // Positive when the clock runs behind frameCount − leadFrames. For example, with a lead of
        // 3, frameCount 150 and currentFrame 145 give +2, so the clock gains 1 ms.
        int timeAdjustment = (int)frameCount - leadFrames - currentFrame;

        bool wasAdjusted = false;
        float correctionTime = 0.001f;

        // The clock snaps only when frameCount has changed since the last call; a repeated
        // frameCount with a large drift gets only the 1 ms nudge.
        if ( this.lastFrameCount != frameCount && Math.Abs(timeAdjustment ) > leadFrames)
        {
            this.clientTime = frameCount * 0.016666668f;
            wasAdjusted = true;
        }
        else if (timeAdjustment > 0)
        {
            this.clientTime += correctionTime;
            wasAdjusted = true;
        }
        else if (timeAdjustment < 0)
        {
            this.clientTime -= correctionTime;
            wasAdjusted = true;
        }

        this.lastFrameCount = frameCount;

        if (wasAdjusted == true)
        {
            CalculateCurrentFrame(out currentRenderingTime, out currentFrame);
        }
    }
    public bool Interpolate(EntityHistory entityHistory, Entity lerpedEntity, int currentFrame, float currentRenderingTime)
    {
        bool didInterp = false;
        LerpFrames? lerpFrame = GetFrames(entityHistory, currentFrame);
        if (lerpFrame != null)
        {
            EntityHistory.Entry prevEntityState = lerpFrame.Value.fromState;
            EntityHistory.Entry nextEntityState = lerpFrame.Value.toState;

            int frameDelta = (int)(nextEntityState.simTick - prevEntityState.simTick);

            float prevFrameRenderingTime = prevEntityState.simTick * 0.016666668f;

            float timeDelta = currentRenderingTime - prevFrameRenderingTime;

            // The newer entry is copied in full, so every field except pos and dim comes from it
            // unblended.
            nextEntityState.entity.CopyTo(lerpedEntity);

            // When the two entries' tweenBreak values differ, the entity shows the newer position
            // at once instead of sliding there.
            if (frameDelta != 0 && prevEntityState.entity.tweenBreak == nextEntityState.entity.tweenBreak)
            {
                // Example: entries at ticks 100 and 102 with a rendering time 1.5 ticks after tick
                // 100 give 1.5 / 2 = 0.75.
                float tweenValue = timeDelta / (0.016666668f * frameDelta);

                lerpedEntity.pos = GameLogic.Math.Vector2.Lerp(prevEntityState.entity.pos, nextEntityState.entity.pos, tweenValue);
                lerpedEntity.dim = GameLogic.Math.Vector2.Lerp(prevEntityState.entity.dim, nextEntityState.entity.dim, tweenValue);
            }

            didInterp = true;
        }
        return didInterp;
    }


    public void Reset()
    {
        this.clientTime = 0.0f;
    }
}
