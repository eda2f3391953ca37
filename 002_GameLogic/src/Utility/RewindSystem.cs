/*
 * Keeps fixed-size rings of past game states and past entity copies, keyed by simulation tick.
 * CircularBuffer preallocates every slot and hands out the next one to overwrite, so adding does
 * not allocate. GameHistory and EntityHistory first look for a slot already holding the same tick
 * and overwrite it instead, so a tick is not stored twice. Lookups scan the used slots linearly.
 */
using System;
using System.Collections.Generic;

namespace GameLogic.Utility
{
    public class GameHistory : CircularBuffer<GameState>
    {
        public GameHistory(int maxHistory) : base(maxHistory)
        {
        }

        /// <summary>
        /// Returns the stored state in which the given actor's simTick equals simTick, or null;
        /// states lacking that actor are skipped. Scanning slots 0 to count-1 covers exactly the
        /// used ones, since until the ring fills they are the first count slots.
        /// </summary>
        public GameState GameStateForActorSimTick(int actorNr, uint simTick)
        {
            for( int i = 0; i < count; i++ )
            {
                var historicGameState = circularBuffer[i];
                var historicActor = historicGameState.GetActor( actorNr );
                if( historicActor != null )
                {
                    uint historySimTick = historicActor.simTick;
                    if( historySimTick == simTick )
                        return historicGameState;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the current gameState to the history buffer, keeping it up to date with the gameState
        /// </summary>
        public GameState AddHistory(GameState gameState)
        {
            // Keyed on the server actor's simTick, so storing the same tick again overwrites the
            // earlier copy instead of taking a new slot.
            var existing = GameStateForActorSimTick(Game.ServerActorNr, gameState.GetActor( Game.ServerActorNr ).simTick);
            if (existing != null)
            {
                gameState.CopyTo(existing);
            }
            else
            {
                existing = Add();
                gameState.CopyTo(existing);
            }

            return existing;
        }
    }

    /// <summary>
    /// History of one entity, identified by entityID; each entry pairs a copy of the entity with
    /// its tick.
    /// </summary>
    public class EntityHistory : CircularBuffer<EntityHistory.Entry>
    {
        public class Entry
        {
            public Entity entity;
            public uint simTick;
            public Entry()
            {
                entity = new Entity();
            }
        }

        public uint entityID;

        public EntityHistory(int maxHistoryLength, uint entityID) : base(maxHistoryLength)
        {
            this.entityID = entityID;
        }

        public Entry GetEntryFromSimTick(uint simtick)
        {
            for (int i = 0; i < count; i++)
            {
                Entry entityHistory = circularBuffer[i];
                if ( entityHistory.simTick == simtick )
                {
                    return entityHistory;
                }
            }
            return null;
        }

        public Entry AddHistory(Entity entity, uint simTick)
        {
            Entry existing = GetEntryFromSimTick(simTick);
            if (existing == null)
                existing = Add();

            // A null entity records that the entity was absent at this tick by marking the stored
            // copy not in use.
            if ( entity != null )
            {
                Game.staticPlatform.Assert( entityID == entity.id, "Adding history for mistmatching entityIDs" );
                entity.CopyTo(existing.entity);
            }
            else
            {
                existing.entity.inUse = false;
            }
            existing.simTick = simTick;

            return existing;
        }
    }

    /// <summary>
    /// Fixed ring of preallocated objects: slots are reused, never replaced, so callers copy data
    /// into the object Add returns, and an object taken earlier changes once its slot comes round
    /// again.
    /// </summary>
    public class CircularBuffer<T> where T : class, new()
    {
        public int maxLength { get; private set; }

        public int count { get; protected set; }


        protected T[] circularBuffer;

        protected T[] items;

        protected int startIndex;

        /// <summary>
        /// Returns the slot most recently handed out by Add, or null when empty. startIndex is one
        /// past it; when it has wrapped to 0 the ring is full, so count - 1 is the last slot.
        /// </summary>
        public T latestEntry
        {
            get
            {
                T gameState = null;
                if (count > 0)
                {
                    int index = startIndex - 1;
                    if (index < 0) index = count - 1;
                    gameState = circularBuffer[index];
                }
                return gameState;
            }
        }


        protected bool dirty = false;

        public CircularBuffer(int maxlength)
        {
            maxLength = maxlength;
            circularBuffer = new T[maxlength];

            for (int i = 0; i < maxlength; i++)
                circularBuffer[i] = new T();
                
            items = new T[maxlength];
        }

        /// <summary>
        /// Advances startIndex with wraparound; count stops at maxLength, after which each Add
        /// returns the oldest slot. With maxLength 3, four Adds return slots 0, 1, 2, 0.
        /// </summary>
        public T Add()
        {
            T result = circularBuffer[startIndex];

            startIndex++;
            if (count < maxLength) count++;
            if (startIndex >= maxLength) startIndex = 0;

            dirty = true;

            return result;
        }

        /// <summary>
        /// Returns the used slots oldest first, rebuilt only after Add or Clear: before the ring
        /// fills they start at slot 0, afterwards at startIndex. Entries past count keep stale
        /// references, so only the first count items are meaningful.
        /// </summary>
        public T[] GetItems()
        {
            if (dirty)
            {
                int index;
				if (count < maxLength)	index = 0;
				else					index = startIndex;
                for ( int i = 0; i < count; i++ )
                {
                    items[i] = circularBuffer[index++];
                    if ( index >= maxLength ) index = 0;
                }

                dirty = false;
            }
            return items;
        }

		/// <summary>
		/// Only resets the indices; slot objects keep their old contents and are reused by later
		/// Adds.
		/// </summary>
		public void Clear()
		{
			startIndex = 0;
			count = 0;		
		
			dirty = true;
		}
	}
}
