/*
 * Writes a game state as a bit-packed delta against an earlier state for one actor, and reads such
 * a snapshot back into a state. GenerateSnapshotForActor and ReceiveSnapshot add a base-tick and
 * current-tick header, then run one generic walk with DeltaCompressor over a BitStreamWriter or
 * DeltaUncompressor over a BitStreamReader. Both sides therefore visit game state, map pool,
 * entities, actors, players, teams and gates in one order, and must match bit for bit. A field
 * group equal to its base costs one bit; otherwise a force bit and per-field flags follow. The
 * full flag adds more groups and lists. lastSimTickReceived persists between calls so stale
 * snapshots are dropped.
 */
using System;
using System.Collections.Generic;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;

namespace GameLogic.Utility
{
    public partial class GameStateSerializer
    {
        /// <summary>
        /// Zero baseline for the whole state. When no history state exists for the requested tick,
        /// the sender deltas against this shared instance. The receiver does the same when the
        /// header's base tick is 0, so both baselines agree without one being sent. Code here only
        /// reads it, as a from argument.
        /// </summary>
        private static GameState emptyGameState = new GameState();
        /// <summary>
        /// Baseline for an entity slot that just came into use, on both the writing and the reading
        /// side. An added entity is encoded as a difference from default field values, not from
        /// whatever the freed slot in the base state still holds.
        /// </summary>
        private static Entity emptyEntity = new Entity(); // Always default init!

        /// <summary>
        /// One compressor per direction, created with the serializer and reused for every snapshot
        /// it writes or reads. The generic walk is instantiated with DeltaCompressor for
        /// BitStreamWriter and with DeltaUncompressor for BitStreamReader.
        /// </summary>
        DeltaCompressor deltaCompressor    = new DeltaCompressor();
        DeltaUncompressor deltaUncompressor  = new DeltaUncompressor();

        /// <summary>
        /// Sets the last accepted tick back to 0, so the next ReceiveSnapshot accepts any snapshot
        /// whose tick is above 0. A snapshot stamped with tick 0 is still rejected, because 0 is
        /// not greater than 0.
        /// </summary>
        public void ResetLastSimTickReceived()
        {
            this.lastSimTickReceived = 0;
        }

        /// <summary>
        /// Writes one snapshot for actorNr: a 32-bit base tick, a 32-bit current tick, then the
        /// delta between the history state at actorServerSimTick and game.gameState. A tick of 0,
        /// or one the history no longer holds, falls back to the empty state, so nearly every field
        /// differs from defaults and is sent. snapshotSize returns how many bytes the stream
        /// advanced during this call, header included.
        /// </summary>
        public void GenerateSnapshotForActor(BitStreamWriter stream, Game game, GameHistory gameHistory, int actorNr, uint actorServerSimTick, bool full, out int snapshotSize)
        {
            // serverSimTick is used only for the assert below; the tick written as current is read
            // from the same server actor a few lines later.
            uint serverSimTick = game.GetServerActor().simTick;
            uint baseSimTick = actorServerSimTick;
            // Byte count before anything is written, so snapshotSize measures only this snapshot
            // even when the stream already holds other data.
            int startBytes = stream.GetBytesProcessed();

            // Defaults used when no base is found: the empty state and a written base tick of 0,
            // which tells ReceiveSnapshot to use its own empty state too.
            GameState baseState = emptyGameState;
            uint baseStateSimTick = 0;

            // A zero actor tick skips the history lookup and keeps the empty base and the base
            // tick 0.
            if (baseSimTick != 0)
            {
                // History is looked up by the server actor's tick, the same key ReceiveSnapshot
                // uses, so both ends resolve the same base state.
                GameState historyState = gameHistory.GameStateForActorSimTick(Game.ServerActorNr, baseSimTick);

                if (historyState != null)
                {
                    baseState = historyState;
                    // The tick written is read back from the found state's server actor, not
                    // copied from baseSimTick, so the header names exactly the state used as the
                    // base.
                    baseStateSimTick = historyState.GetActor(Game.ServerActorNr).simTick;
                }
            }

            uint currentSimTick = game.GetServerActor().simTick;

            // Asserts that the requested base is not the current server tick. The check goes
            // through the platform object, so what happens when it fails depends on that object.
            game.platform.Assert(baseSimTick != serverSimTick, null);

            // Header order is base tick, then current tick, each a full 32 bits; ReceiveSnapshot
            // reads them in the same order.
            stream.SerializeUInt32(ref baseStateSimTick, 32);
            stream.SerializeUInt32(ref currentSimTick, 32);

            // game.gameState is the target of the walk; actorNr decides which entities get their
            // detailed movement group.
            DeltaCompressGameState(stream, actorNr, game, baseState, game.gameState, full);

            // The size is the difference in GetBytesProcessed; how a partly filled last byte is
            // counted depends on the stream.
            snapshotSize = stream.GetBytesProcessed() - startBytes;
        }

        /// <summary>
        /// Reads one snapshot made by GenerateSnapshotForActor into `to`. It records the packet
        /// size and reads both tick headers. It then picks the empty state for base tick 0, or the
        /// history state at that tick. Decoding happens only if a base was found and the tick is
        /// newer than lastSimTickReceived; the decoded state then joins gameHistory as a possible
        /// later base. Otherwise only debug messages are logged and the payload after the header is
        /// not read.
        /// </summary>
        public void ReceiveSnapshot(BitStreamReader stream, Game game, GameHistory gameHistory, int actorNr, GameState to, int size, bool full)
        {
            // Recorded on the live game state before any check, so the size is kept even for
            // snapshots that are then dropped.
            game.gameState.lastPacketSize = size;

            uint baseSimTick = 0;
            // Headers are read in the order GenerateSnapshotForActor writes them: base tick, then
            // current tick, 32 bits each.
            stream.SerializeUInt32(ref baseSimTick, 32);

            uint simTick = 0;
            stream.SerializeUInt32(ref simTick, 32);

            // A base tick of 0 means the sender used its empty state, so this side decodes against
            // its own empty state.
            GameState baseState = emptyGameState;

            if (baseSimTick != 0)
            {
                baseState = gameHistory.GameStateForActorSimTick(Game.ServerActorNr, baseSimTick);

                // The sender's base is not in this side's history. baseState stays null, the
                // decode below is skipped, and the else branch logs a second message.
                if (baseState == null)
                {
                    game.logger.Debug("Cannot find base snapshot for delta compression");
                }
            }

            // Both conditions must hold before decoding. Example: with lastSimTickReceived at 100,
            // tick 101 is decoded and stored, while a late tick 99 or a repeated 101 is skipped.
            // An older snapshot therefore never overwrites a newer state.
            if (baseState != null && simTick > lastSimTickReceived)
            {
                DeltaUncompressGameState(stream, actorNr, game, baseState, to, full);
                // The tick is advanced only after a successful decode, and the result then joins
                // history. The sender may name this tick as the base of later snapshots.
                lastSimTickReceived = simTick;
                gameHistory.AddHistory(to);
            }
            else
            {
                // Reached when the base is missing or the tick is not newer; `to` is left
                // untouched and the rest of the stream stays unread.
                Game.staticLogger.Debug("Cannot find game history!");
            }
        }

        /// <summary>
        /// Public entry for the writing direction: runs the generic walk with the shared
        /// DeltaCompressor. `from` may be null; the walk then forces every group and field out at
        /// full value.
        /// </summary>
        public void DeltaCompressGameState(BitStreamWriter stream, int actorNr, Game game, GameState from, GameState to, bool full)
        {
            DeltaCompressGameState<BitStreamWriter, DeltaCompressor>(stream, deltaCompressor, actorNr, game, from, to, full);
        }

        /// <summary>
        /// Public entry for the reading direction: runs the same generic walk with
        /// DeltaUncompressor, so the reading order is the writing order by construction. Decoded
        /// values are stored into `to`.
        /// </summary>
        public void DeltaUncompressGameState(BitStreamReader stream, int actorNr, Game game, GameState from, GameState to, bool full)
        {
            DeltaCompressGameState<BitStreamReader, DeltaUncompressor>(stream, deltaUncompressor, actorNr, game, from, to, full);
        }

        /// <summary>
        /// Writes a 2-bit command for each entity slot from startEntityIndex up to slot 499,
        /// followed by the entity delta for added and updated slots. Being in use is decided
        /// separately for the base and the target. With the debug flags off, an entity marked
        /// noSerialize counts as not in use, so the receiver treats it as absent. force is passed
        /// through unchanged.
        /// </summary>
        private void WriteEntities<T, U>(T stream, U compressor, int startEntityIndex, int actorNr, GameState from, GameState to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            // The slot range ends at a fixed 500 on both sides. Writer and reader loop over the
            // same slots however many are live, and every slot in range costs at least 2 bits.
            for (int i = startEntityIndex; i < 500; i++)
            {
                // Entities are paired purely by slot index between base and target.
                Entity fromEntity = from.entities[i];
                Entity toEntity = to.entities[i];

                bool fromInUse;
                bool toInUse;

                // When hit-box or hurt-box debug display is on, noSerialize is ignored and those
                // entities are sent too. ReadEntities has no such check; it follows whatever
                // commands arrive.
                if (Game.gameConfiguration.debugParams.alwaysShowHitBoxes || Game.gameConfiguration.debugParams.alwaysShowHurtBoxes)
                {
                    fromInUse = fromEntity.inUse;
                    toInUse = toEntity.inUse;
                }
                else
                {
                    fromInUse = fromEntity.inUse && !fromEntity.noSerialize;
                    toInUse = toEntity.inUse && !toEntity.noSerialize;
                }

                // Decision from the two in-use flags: free to used gives Added, used to free gives
                // Removed, used in both gives Updated, free in both gives Unused. Every branch
                // assigns command, so its starting value never reaches the stream.
                byte command = (byte)EntityCommand.EntityRemoved;

                if (!fromInUse && toInUse)
                {
                    command = (byte)EntityCommand.EntityAdded;
                    // An added entity is diffed against the default entity rather than the base
                    // slot, so values the slot held before it was freed do not shape the encoding.
                    // ReadEntities swaps in the same baseline, keeping both ends in step.
                    fromEntity = emptyEntity;
                }
                else if (fromInUse && !toInUse)
                {
                    command = (byte)EntityCommand.EntityRemoved;
                }
                else if (fromInUse && toInUse)
                {
                    command = (byte)EntityCommand.EntityUpdated;
                }
                else
                {
                    command = (byte)EntityCommand.EntityUnused;
                }

                // The command goes out in 2 bits; the four EntityCommand values 0 to 3 fit
                // exactly.
                stream.SerializeByte(ref command, 2);

                // Removed and Unused carry no body, so a slot without an entity costs only its 2
                // command bits.
                if (command == (byte)EntityCommand.EntityAdded || command == (byte)EntityCommand.EntityUpdated)
                {
                    DeltaCompressEntity<T, U>(stream, compressor, actorNr, fromEntity, toEntity, force, full);
                }
            }
        }

        /// <summary>
        /// Mirrors WriteEntities slot by slot from startEntityIndex up to slot 499, reading a 2-bit
        /// command and applying it to the target entity and the world. Added and Updated decode the
        /// entity body. Removed and Unused take the entity out of the world if the target slot is
        /// still marked in use. Entities changed here are marked dirty in game.world, and the
        /// caller partitions them once every slot is read.
        /// </summary>
        private void ReadEntities<T, U>(T stream, U compressor, int startEntityIndex, int actorNr, Game game, GameState from, GameState to, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            for (int i = startEntityIndex; i < 500; i++)
            {
                byte commandByte = 0;
                // Base and target entities at the same slot are paired, exactly as the writer
                // pairs them.
                Entity fromEntity = from.entities[i];
                Entity toEntity = to.entities[i];

                // Read in 2 bits, as written, and cast straight to EntityCommand.
                stream.SerializeByte(ref commandByte, 2);

                EntityCommand command = (EntityCommand)commandByte;

                if (command == EntityCommand.EntityAdded)
                {
                    // The slot is marked in use before decoding, and decoding starts from the
                    // shared default entity, matching the writer's baseline for added entities.
                    // force is passed as false because the reading compressor takes the force bit
                    // from the stream.
                    toEntity.inUse = true;
                    fromEntity = emptyEntity;

                    DeltaCompressEntity<T, U>(stream, compressor, actorNr, fromEntity, toEntity, false, full);
                    // New entities are marked dirty unconditionally, unlike updates below.
                    game.world.MarkEntityDirty(toEntity);
                }
                else if (command == EntityCommand.EntityRemoved || command == EntityCommand.EntityUnused)
                {
                    // Removed and Unused are handled alike. The inUse check makes a repeated
                    // removal a no-op, so an Unused command for a slot that is already free
                    // changes nothing.
                    if (toEntity.inUse)
                    {
                        game.world.RemoveEntity(toEntity.id);
                        toEntity.inUse = false;
                    }
                }
                else if (command == EntityCommand.EntityUpdated)
                {
                    // An update is decoded against the base slot; inUse is set first so a target
                    // slot that was free becomes live again.
                    toEntity.inUse = true;

                    DeltaCompressEntity<T, U>(stream, compressor, actorNr, fromEntity, toEntity, false, full);

                    // Only updates for which CompareEntityForDirtiness between base and decoded
                    // entity returns true are marked dirty; the rest leave the world untouched.
                    if (fromEntity.CompareEntityForDirtiness(toEntity))
                    {
                        game.world.MarkEntityDirty(toEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Field-by-field walk shared by both directions: T is the stream and U the matching
        /// compressor. Lists branch on IsWriting because the reader must learn a count before it
        /// can fill a list. Order: game state, match state, end-game state, five map-pool entries,
        /// glances (full only), entity slots, actors, players, two teams and gates. Both directions
        /// run this one method, but the IsWriting branches and each writer/reader compressor pair
        /// must stay in step, or every later bit is misread.
        /// </summary>
        private unsafe void DeltaCompressGameState<T, U>(T stream, U compressor, int actorNr, Game game, GameState from, GameState to, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            bool force = false;

            // With no base at all, the target serves as its own base and force is set. Every group
            // then writes its force bit and every field its full value, so the reader needs no
            // history.
            if (from == null)
            {
                from = to;
                force = true;
            }

            // Game state fields come first because the entity section below reads
            // to.staticEntityCount; on the reading side that value is set by this call. Match
            // state adds no bits in either compressor; end-game state follows.
            compressor.DeltaCompressGameState(stream, from, ref to, force, full, 0);
            compressor.DeltaCompressMatchState(stream, from.matchState, ref to.matchState, force, full, 0);
            compressor.DeltaCompressEndGameState(stream, from.matchState.endGameState, ref to.matchState.endGameState, force, full, 0);

            // Exactly five map-pool entries are coded, each as a plain 32-bit field. The
            // compressor works through a pointer to the local, and the copy-back stores whatever
            // value it left there.
            for (int i = 0; i < 5; i++)
            {
                int fromMap = from.mapPool[i];
                int toMap = to.mapPool[i];

                compressor.DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromMap, &toMap, force);
                to.mapPool[i] = toMap;
            }

            // Writer branch: counts come from the target state and go out before their lists.
            if (stream.IsWriting())
            {
                // Delta snapshots start at the first slot past the static entities, so slots below
                // staticEntityCount are sent only when full resets the start to 0. Example: with
                // 40 static entities a delta covers slots 40 to 499, which is 460 commands of at
                // least 2 bits each.
                int startEntityIndex = to.staticEntityCount;

                if (full)
                {
                    startEntityIndex = 0;

                    // The glance count is cast to a byte, sent in 8 bits, and the loop runs to
                    // that byte, so writer and reader agree on how many entries follow. Each entry
                    // is three 32-bit values: type, entity A id and entity B id.
                    byte glanceCount = (byte)to.matchState.glances.Count;
                    stream.SerializeByte(ref glanceCount, 8);

                    for (int i = 0; i < glanceCount; i++)
                    {
                        // Each glance is copied to a local so its fields can be passed by ref; the
                        // writer only reads them.
                        GlanceInfo glance = to.matchState.glances[i];
                        uint glanceType = (uint)glance.glanceType;

                        stream.SerializeUInt32(ref glanceType, 32);
                        stream.SerializeUInt32(ref glance.entityAID, 32);
                        stream.SerializeUInt32(ref glance.entityBID, 32);
                    }
                }

                // Non-full snapshots carry no glances; entity slot commands follow the map pool
                // directly.
                WriteEntities<T, U>(stream, compressor, startEntityIndex, actorNr, from, to, force, full);
            }
            else
            {
                // Reader branch: to.staticEntityCount was just set, copied from the base or
                // decoded, by the first compressor call above, so the start slot equals the
                // writer's.
                int startEntityIndex = to.staticEntityCount;

                if (full)
                {
                    startEntityIndex = 0;

                    byte glanceCount = 0;
                    stream.SerializeByte(ref glanceCount, 8);

                    // The list is cleared before refilling, so a full snapshot replaces the
                    // glances rather than appending. In a non-full snapshot the existing glances
                    // are left alone.
                    to.matchState.glances.Clear();

                    for (int i = 0; i < glanceCount; i++)
                    {
                        GlanceInfo glance = default(GlanceInfo);
                        uint glanceType = 0;

                        stream.SerializeUInt32(ref glanceType, 32);
                        // The type travels as a 32-bit uint and is cast back to Entity.GlanceType.
                        glance.glanceType = (Entity.GlanceType)glanceType;
                        stream.SerializeUInt32(ref glance.entityAID, 32);
                        stream.SerializeUInt32(ref glance.entityBID, 32);

                        to.matchState.glances.Add(glance);
                    }
                }

                // Once every slot is read, the world partitions the entities that ReadEntities
                // marked dirty, in one pass; this step exists only on the reading side.
                ReadEntities<T, U>(stream, compressor, startEntityIndex, actorNr, game, from, to, full);
                game.world.PartitionDirtyEntities(game);
            }

            // Actors, players and gates loop over the target arrays' lengths and index the base
            // arrays alike. The base arrays must be at least as long, or the indexing throws.
            for (int i = 0; i < to.actors.Length; i++)
            {
                Actor fromActor = from.actors[i];
                Actor toActor = to.actors[i];

                DeltaCompressActor<T, U>(stream, compressor, fromActor, toActor, force, full);
            }

            for (int i = 0; i < to.players.Length; i++)
            {
                Player fromPlayer = from.players[i];
                Player toPlayer = to.players[i];

                // Players take the game as well, for the nickname sanitizer used on the reading
                // side.
                DeltaCompressPlayer<T, U>(stream, compressor, game, fromPlayer, toPlayer, force, full);
            }

            // Teams are a fixed pair, indexes 0 and 1, on both sides.
            for (int i = 0; i < 2; i++)
            {
                Team fromTeam = from.teams[i];
                Team toTeam = to.teams[i];

                DeltaCompressTeam<T, U>(stream, compressor, fromTeam, toTeam, force, full);
            }

            // Gates come last; each writes its own groups and then one group per upgrade.
            for (int i = 0; i < to.gates.Length; i++)
            {
                TransformGate fromGate = from.gates[i];
                TransformGate toGate = to.gates[i];

                DeltaCompressTransformGate<T, U>(stream, compressor, fromGate, toGate, force, full);
            }
        }

        /// <summary>
        /// Codes one entity as tagged field groups. Tag 0 (identity, type, shape) always goes, and
        /// tag 1 (combat) goes for player entities. Tag 2 (detailed movement, plus flaps) goes in
        /// full snapshots or for entities of actorNr. Otherwise start gates, attack volumes and hit
        /// boxes get tag 4, and everything else gets quantized tag 3. References and animation
        /// follow. On the reading side the entityType and actorNr tests use values tag 0 has just
        /// decoded.
        /// </summary>
        private unsafe void DeltaCompressEntity<T, U>(T stream, U compressor, int actorNr, Entity from, Entity to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            // A forced entity becomes its own base; force alone already makes every group and
            // field write its full value.
            if (force)
            {
                from = to;
            }

            compressor.DeltaCompressEntity(stream, from, ref to, force, full, 0);

            // Tag 1 is added only when isPlayerEntity is true; the reader runs the same test at
            // the same point.
            if (to.isPlayerEntity)
            {
                compressor.DeltaCompressEntity(stream, from, ref to, force, full, 1);
            }

            // Entities owned by the receiving actor get the detailed movement group even in delta
            // snapshots; full snapshots send it for every entity. ReceiveSnapshot must be given
            // the same actorNr the sender used, or the two sides pick different tags here and the
            // stream is misread.
            if (full || actorNr == to.actorNr)
            {
                compressor.DeltaCompressEntity(stream, from, ref to, force, full, 2);

                // Flaps are sent as raw 32-bit floats with no match flag, one per array slot, and
                // written back so the reading side stores what it read.
                for (int i = 0; i < to.flaps.Length; i++)
                {
                    float flap = to.flaps[i];
                    stream.SerializeFloat(ref flap, 32);
                    to.flaps[i] = flap;
                }
            }
            else if (to.entityType == Entity.EntityType.StartGate || to.entityType == Entity.EntityType.AttackVolume || to.entityType == Entity.EntityType.HitBox)
            {
                // Start gates, attack volumes and hit boxes get tag 4: position, velocity,
                // acceleration, rotation and local position at full precision.
                compressor.DeltaCompressEntity(stream, from, ref to, force, full, 4);
            }
            else
            {
                // Every other entity outside the detailed case gets tag 3: position, velocity and
                // rotation, each quantized to 18 bits when not forced.
                compressor.DeltaCompressEntity(stream, from, ref to, force, full, 3);
            }

            // Only the first entityReferenceCount ids are coded, each as a plain 32-bit field. On
            // the reading side the count has just come from tag 0, so both sides loop equally
            // often. The uint ids pass through int pointers, which keeps their bit patterns.
            for (int i = 0; i < to.entityReferenceCount; i++)
            {
                uint fromReferenceId = from.entityReferenceIds[i];
                uint toReferenceId = to.entityReferenceIds[i];

                compressor.DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromReferenceId, (int*)&toReferenceId, force);
                to.entityReferenceIds[i] = toReferenceId;
            }

            // Runs on both sides after the coded ids, with the count from tag 0.
            to.ClearUnusedEntityReferenceIds();

            DeltaCompressEntityAnimationData<T, U>(stream, compressor, actorNr, from, to, force, full);
        }

        /// <summary>
        /// Codes the animation slots an entity type uses: one for the seven single-slot types, two
        /// for runners and queens, three for warriors and transform gates, none for any other type.
        /// Each used slot is one Data group. Every slot past the used count is reinitialized on
        /// both sides, which also changes the target entity on the writing side.
        /// </summary>
        private void DeltaCompressEntityAnimationData<T, U>(T stream, U compressor, int actorNr, Entity from, Entity to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            int animationDataCount = 0;

            switch (to.entityType)
            {
                case Entity.EntityType.Snail:
                case Entity.EntityType.BerryStack:
                case Entity.EntityType.LaserShot:
                case Entity.EntityType.QueenSpawn:
                case Entity.EntityType.AttackVolume:
                case Entity.EntityType.Dust:
                case Entity.EntityType.LaserMuzzleFlash:
                    animationDataCount = 1;
                    break;

                case Entity.EntityType.Runner:
                case Entity.EntityType.Queen:
                    animationDataCount = 2;
                    break;

                case Entity.EntityType.Warrior:
                case Entity.EntityType.TransformGate:
                    animationDataCount = 3;
                    break;
            }

            // The switch read to.entityType, which the reading side decoded in tag 0, so both
            // sides code the same number of slots.
            for (int i = 0; i < animationDataCount; i++)
            {
                GameLogic.Animation.Data fromData = from.animationData[i];
                GameLogic.Animation.Data toData = to.animationData[i];

                compressor.DeltaCompressData(stream, fromData, ref toData, force, full, 0);
            }

            // Initialize gets the same fixed arguments on writer and reader, so the unused slots
            // end up identical at both ends without costing any bits.
            for (int i = animationDataCount; i < to.animationData.Length; i++)
            {
                to.animationData[i].Initialize(GameLogic.Animation.AnimatorType.None, -1639184457, 0f);
            }
        }

        /// <summary>
        /// Actors have a single tag-0 group plus, in full snapshots, a second group; the compressor
        /// methods hold the fields.
        /// </summary>
        private void DeltaCompressActor<T, U>(T stream, U compressor, Actor from, Actor to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            compressor.DeltaCompressActor(stream, from, ref to, force, full, 0);
        }

        /// <summary>
        /// Codes a player: the compressor's tag-0 and full groups, then the id's actor number and
        /// input id, then nickname and player id strings. In full snapshots the whole input command
        /// buffer follows. On the reading side displayNickname is rebuilt only when the decoded
        /// nickname differs from the base's.
        /// </summary>
        private unsafe void DeltaCompressPlayer<T, U>(T stream, U compressor, Game game, Player from, Player to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            compressor.DeltaCompressPlayer(stream, from, ref to, force, full, 0);

            // Both id numbers are copied into locals, coded through pointers, then written back
            // into to.id.
            int fromActorNr = from.id.actorNr;
            int toActorNr = to.id.actorNr;

            // Actor number and input id use Delta encoding with 32 bits. C# reduces a shift count
            // of 32 to 0, so 1 << 32 is 1 and the allowed difference shrinks to 0 alone. A field
            // is encoded only when it changed, so a changed value always takes the full path: 1
            // flag bit, 1 range bit and 32 value bits, 34 in all.
            compressor.DeltaCompress32BitField(stream, DeltaEncodingType.Delta, 32, &fromActorNr, &toActorNr, force);
            to.id.actorNr = toActorNr;

            int fromInputId = from.id.inputID;
            int toInputId = to.id.inputID;

            compressor.DeltaCompress32BitField(stream, DeltaEncodingType.Delta, 32, &fromInputId, &toInputId, force);
            to.id.inputID = toInputId;

            // Each string costs a 1-bit match flag and, when changed or forced, a 32-bit byte
            // length plus UTF-8 bytes. null and empty both travel as length 0 and arrive as null.
            to.nickname = compressor.DeltaCompressString(stream, from.nickname, to.nickname, force);
            to.playerId = compressor.DeltaCompressString(stream, from.playerId, to.playerId, force);

            // Compared by value with the base nickname; an unchanged nickname leaves
            // displayNickname as it is.
            if (stream.IsReading())
            {
                if (to.nickname != from.nickname)
                {
                    to.displayNickname = game.stringSanitizer.SanitizeString(to.nickname);
                }
            }

            // Every buffer slot is serialized whole by InputCommandSerializer with no match flag,
            // so the cost grows with the buffer's length.
            if (full)
            {
                for (int i = 0; i < to.inputCommandBuffer.Length; i++)
                {
                    InputCommandSerializer.Serialize<T>(stream, ref to.inputCommandBuffer[i]);
                }
            }
        }

        /// <summary>
        /// Codes a team: the compressor's tag-0 and full groups, then in full snapshots the two
        /// spawn-location lists, the berry deposit ids and the base position. These extra parts
        /// have no match flag and no base, so each full snapshot resends them whole.
        /// </summary>
        private void DeltaCompressTeam<T, U>(T stream, U compressor, Team from, Team to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            compressor.DeltaCompressTeam(stream, from, ref to, force, full, 0);

            if (full)
            {
                // Runner spawn locations precede queen spawn locations; the reader fills its lists
                // in the same order.
                DeltaCompressSpanwLocations<T>(stream, to.runnerSpawnLocations);
                DeltaCompressSpanwLocations<T>(stream, to.queenSpawnLocations);

                // Deposit ids go out as an 8-bit count, then 32 bits each. The byte cast keeps the
                // count within 0 to 255 and the loop uses the cast value. The reader clears its
                // list first, so the result replaces the list rather than appending.
                if (stream.IsWriting())
                {
                    byte depositCount = (byte)to.berryDepositIDs.Count;
                    stream.SerializeByte(ref depositCount, 8);

                    for (int i = 0; i < depositCount; i++)
                    {
                        uint depositId = to.berryDepositIDs[i];
                        stream.SerializeUInt32(ref depositId, 32);
                    }
                }
                else
                {
                    byte depositCount = 0;
                    stream.SerializeByte(ref depositCount, 8);

                    // Cleared before refill, so the decoded list holds exactly the ids that were
                    // sent.
                    to.berryDepositIDs.Clear();

                    for (int i = 0; i < depositCount; i++)
                    {
                        uint depositId = 0;
                        stream.SerializeUInt32(ref depositId, 32);
                        to.berryDepositIDs.Add(depositId);
                    }
                }

                // basePos is written raw here on top of the copy carried in the compressor's full
                // group, so a full snapshot holds it twice, and both places must keep their
                // positions in the order.
                BitStreamExtensions.SerializeVector2(stream, ref to.basePos);
            }
        }

        /// <summary>
        /// Serializes a whole spawn-location list without delta: an 8-bit count, then per location
        /// its position, 32-bit order, team color as a 32-bit int, 32-bit respawn time, 32-bit
        /// entity id and an ai flag. The reader clears the list and appends freshly built
        /// locations, so the list object is kept and its contents replaced.
        /// </summary>
        private void DeltaCompressSpanwLocations<T>(T stream, List<SpawnLocation> spawnLocations) where T : IBitStream
        {
            if (stream.IsWriting())
            {
                // The byte cast keeps the count within 0 to 255, and the loop writes exactly that
                // many entries, which is what the reader loops over.
                byte count = (byte)spawnLocations.Count;
                stream.SerializeByte(ref count, 8);

                for (int i = 0; i < count; i++)
                {
                    SpawnLocation location = spawnLocations[i];

                    BitStreamExtensions.SerializeVector2(stream, ref location.pos);
                    stream.SerializeInt(ref location.order, 32);

                    // The enum travels as a 32-bit int; the reader casts it back to Team.Color.
                    int teamColor = (int)location.teamColor;
                    stream.SerializeInt(ref teamColor, 32);

                    stream.SerializeFloat(ref location.respawnTime, 32);
                    // Respawn time, entity id and ai flag close each entry, in the same order the
                    // reader uses.
                    stream.SerializeUInt32(ref location.entityId, 32);
                    stream.SerializeBool(ref location.ai);
                }
            }
            else
            {
                byte count = 0;
                stream.SerializeByte(ref count, 8);

                // Cleared first so the list ends up holding only the decoded entries.
                spawnLocations.Clear();

                for (int i = 0; i < count; i++)
                {
                    // Each entry starts as a new SpawnLocation and is filled field by field in
                    // writing order before it is added.
                    SpawnLocation location = new SpawnLocation();

                    BitStreamExtensions.SerializeVector2(stream, ref location.pos);
                    stream.SerializeInt(ref location.order, 32);

                    int teamColor = (int)location.teamColor;
                    stream.SerializeInt(ref teamColor, 32);
                    location.teamColor = (Team.Color)teamColor;

                    stream.SerializeFloat(ref location.respawnTime, 32);
                    stream.SerializeUInt32(ref location.entityId, 32);
                    stream.SerializeBool(ref location.ai);

                    spawnLocations.Add(location);
                }
            }
        }

        /// <summary>
        /// Codes a transform gate: its own tag-0 and full groups, then one Upgrade group for each
        /// element of the target's upgrades array, indexed in step with the base's array.
        /// </summary>
        private void DeltaCompressTransformGate<T, U>(T stream, U compressor, TransformGate from, TransformGate to, bool force, bool full) where T : IBitStream where U : IDeltaCompressor<T>
        {
            if (force)
            {
                from = to;
            }

            compressor.DeltaCompressTransformGate(stream, from, ref to, force, full, 0);

            // Upgrades have only a tag-0 group, so full adds nothing for them beyond what the gate
            // already sent.
            for (int i = 0; i < to.upgrades.Length; i++)
            {
                Upgrade fromUpgrade = from.upgrades[i];
                Upgrade toUpgrade = to.upgrades[i];

                compressor.DeltaCompressUpgrade(stream, fromUpgrade, ref toUpgrade, force, full, 0);
            }
        }

        /// <summary>
        /// How DeltaCompress32BitField encodes a changed value. Normal writes the raw bits. Delta
        /// writes a zero-biased difference from the base when it fits the bit count, else the full
        /// 32-bit value. QuantizedFloat reads the 32 bits as a float and writes an 18-bit
        /// fixed-point code in steps of 1/512. A forced call always uses Normal.
        /// </summary>
        public enum DeltaEncodingType
        {
            Normal,
            Delta,
            QuantizedFloat
        };

        /// <summary>
        /// Values of the 1-bit flag written before each field and string: 1 means the value equals
        /// the base and nothing follows, 0 means a value follows. Readers compare the flag against
        /// the 1.
        /// </summary>
        static byte DeltaCompressorMatch = 0x1;
        static byte DeltaCompressorNoMatch = 0x0;

        /// <summary>
        /// Highest snapshot tick decoded so far. ReceiveSnapshot drops any snapshot whose tick is
        /// not above it, and ResetLastSimTickReceived puts it back to 0.
        /// </summary>
        uint lastSimTickReceived = 0;

        /// <summary>
        /// Per-slot entity command sent in 2 bits. The numbering 0 to 3 is what the receiver
        /// decodes, so reordering members changes the meaning of the stream, and a fifth member
        /// would not fit.
        /// </summary>
        enum EntityCommand
        {
            EntityRemoved,
            EntityAdded,
            EntityUpdated,
            EntityUnused
        };

        /// <summary>
        /// Contract shared by writer and reader, so the generic walk can run either. Each object
        /// method takes the base, a ref target, force, full and a tag that selects a field group.
        /// The writer reads both objects and emits bits; the reader reads bits and fills the
        /// target. Writer and reader versions of each method must emit and consume the same bits in
        /// the same order.
        /// </summary>
        private interface IDeltaCompressor<T> where T : IBitStream
        {
            /// <summary>
            /// Codes one 32-bit field reached through pointers, so ints, enums cast to int, uints
            /// and floats reinterpreted as int all share it.
            /// </summary>
            unsafe bool DeltaCompress32BitField(T stream, DeltaEncodingType deltaEncodingType, int bits, int* fromValue, int* toValue, bool force);

            /// <summary>
            /// Returns the string the caller should store: on the writer the target as given, on
            /// the reader the decoded or base string.
            /// </summary>
            string DeltaCompressString(T stream, string from, string to, bool force);
            /// <summary>
            /// tag picks a field group. An unknown tag writes or reads only the header bits in both
            /// directions, so both stay in step.
            /// </summary>
            void DeltaCompressActor(T stream, Actor from, ref Actor to, bool force, bool full, int tag = 0);
            void DeltaCompressEntity(T stream, Entity from, ref Entity to, bool force, bool full, int tag = 0);
            void DeltaCompressGameState(T stream, GameState from, ref GameState to, bool force, bool full, int tag = 0);
            void DeltaCompressTeam(T stream, Team from, ref Team to, bool force, bool full, int tag = 0);
            void DeltaCompressPlayer(T stream, Player from, ref Player to, bool force, bool full, int tag = 0);
            void DeltaCompressTransformGate(T stream, TransformGate from, ref TransformGate to, bool force, bool full, int tag = 0);
            void DeltaCompressUpgrade(T stream, Upgrade from, ref Upgrade to, bool force, bool full, int tag = 0);
            void DeltaCompressData(T stream, GameLogic.Animation.Data from, ref GameLogic.Animation.Data to, bool force, bool full, int tag = 0);
            void DeltaCompressMatchState(T stream, GameState.MatchState from, ref GameState.MatchState to, bool force, bool full, int tag = 0);
            void DeltaCompressEndGameState(T stream, GameState.EndGameState from, ref GameState.EndGameState to, bool force, bool full, int tag = 0);

        }

        /// <summary>
        /// Writing side of the contract. Each object method makes the target its own base under
        /// force, then compares the tag's fields with Equals. If all match it writes a single 1
        /// bit. Otherwise it writes a 0 bit, the force bit, and every field of the group, each with
        /// its own 1-bit flag. When full is set a second header and field group follow in the same
        /// way.
        /// </summary>
        class DeltaCompressor : IDeltaCompressor<BitStreamWriter>
        {
            /// <summary>
            /// Writes a 1-bit flag and, when the strings differ or force is set, a 32-bit byte
            /// length and the UTF-8 bytes. Example: "abc" after "xy" costs 1 + 32 + 24 = 57 bits,
            /// while an unchanged string costs 1 bit. The target string is returned as given.
            /// </summary>
            public string DeltaCompressString(BitStreamWriter stream, string fromStr, string toStr, bool force)
            {
                if (force || fromStr != toStr)
                {
                    byte type = DeltaCompressorNoMatch;
                    stream.SerializeByte(ref type, 1);

                    // null goes out as length 0 with no bytes, the same as an empty string.
                    if (toStr == null)
                    {
                        int len = 0;
                        stream.SerializeInt(ref len, 32);
                    }
                    else
                    {
                        // The length counts UTF-8 bytes, not characters, so non-ASCII text takes
                        // more than 8 bits per character.
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(toStr);
                        int len = bytes.Length;

                        stream.SerializeInt(ref len, 32);
                        stream.SerializeByteArray(bytes, len * 8);
                    }
                }
                else
                {
                    // Unchanged and not forced: the single match bit is all that is written.
                    byte type = DeltaCompressorMatch;
                    stream.SerializeByte(ref type, 1);
                }

                return toStr;
            }

            /// <summary>
            /// Turns a float into an 18-bit code: scale by 512, add 0.5, truncate toward zero, then
            /// add 131072 so the signed range shifts to 0 to 262143. That covers roughly -256 to
            /// +256 in steps of 1/512.
            /// </summary>
            int QuantizeFloat(float value)
            {
                // Example: 1.25 gives 640.5, truncated to 640, code 131712. For negatives the
                // added 0.5 moves toward zero: -1.0 gives -511.5, truncated to -511, code 130561,
                // which unquantizes to -0.998046875.
                int ret = (int)(value * 512f + 0.5f);

                const int Size = 1 << 17; // 18 bits.

                // Bias by half the 18-bit range; UnQuantizeFloat subtracts the same 131072.
                ret += Size;

                return ret;
            }

            /// <summary>
            /// Writes a changed value as a short biased difference or as the full value. With b
            /// bits, the difference plus half of 2^b must lie in 0 to 2^b - 1; then a 1 flag and b
            /// bits follow, else a 0 flag and 32 bits. Example with b = 8: base 100 and target 103
            /// give 3 + 128 = 131, sent as 1 then 131. Target 400 gives 428, out of range, so 0
            /// then 400.
            /// </summary>
            private void DeltaEncodeField(BitStreamWriter stream, int bits, int toValue, int fromValue)
            {
                // max is the largest value b bits can hold, for example 255 for 8 bits.
                int max = (1 << bits) - 1;

                int delta = toValue - fromValue;

                // Zero-bias.

                delta += (1 << bits) / 2;

                // Out-of-range differences fall back to the full 32-bit target, so any change can
                // be sent, at one flag bit more than Normal.
                if (delta < 0 || delta > max)
                {
                    byte type = DeltaCompressorNoMatch;
                    stream.SerializeByte(ref type, 1);
                    stream.SerializeInt(ref toValue, 32);
                }
                else
                {
                    byte type = DeltaCompressorMatch;
                    stream.SerializeByte(ref type, 1);

                    // The difference passes through a byte, so it stays intact only for bit counts
                    // up to 8. The Delta fields here pass 32 bits, so they never reach this branch
                    // with a changed value.
                    byte deltaSerialized = (byte)delta;
                    stream.SerializeByte(ref deltaSerialized, bits);
                }
            }

            /// <summary>
            /// Flag bytes kept as fields because SerializeByte takes its value by ref; they hold
            /// the constants 1 and 0.
            /// </summary>
            byte match = GameStateSerializer.DeltaCompressorMatch;
            byte noMatch = GameStateSerializer.DeltaCompressorNoMatch;
            /// <summary>
            /// Writes one field: a 1 bit when not forced and equal to the base, else a 0 bit and
            /// the value in the chosen encoding. Equality compares the raw 32 bits, so float values
            /// that compare equal but differ in bits, such as 0.0 and -0.0, count as changed here.
            /// Returns true exactly when a value was written.
            /// </summary>
            public unsafe bool DeltaCompress32BitField(BitStreamWriter stream, DeltaEncodingType deltaEncodingType, int bits, int* fromField, int* toField, bool force)
            {
                bool isMatch = false;

                int originalValue = *fromField;
                int value = *toField;

                if (!force && originalValue == value)
                {
                    stream.SerializeByte(ref match, 1);
                }
                else
                {
                    isMatch = true;
                    stream.SerializeByte(ref noMatch, 1);

                    // Forced fields are sent as Normal, so a forced snapshot never depends on base
                    // values. Quantized fields therefore go out as full 32-bit floats when forced.
                    DeltaEncodingType de = force ? DeltaEncodingType.Normal : deltaEncodingType; // Force all fields to be serialized as NORMAL

                    // A forced Delta field is widened to 32 bits because, with no base, the whole
                    // value must fit. Other encodings keep the bits passed in, which every call
                    // here sets to 32.
                    if (force && deltaEncodingType == DeltaEncodingType.Delta)
                        bits = 32;

                    switch (de)
                    {
                        case DeltaEncodingType.Normal:
                            // Normal: the value's bits as they are, a changed field costing 33
                            // bits with its flag.
                            stream.SerializeInt(ref value, bits);
                            break;

                        case DeltaEncodingType.Delta:
                            // Delta: see DeltaEncodeField; the argument order is target, then
                            // base.
                            DeltaEncodeField(stream, bits, value, originalValue);
                            break;
                        
                        case DeltaEncodingType.QuantizedFloat:
                            // The pointer is read as a float, quantized and written in 18 bits, so
                            // a changed quantized field costs 19 bits instead of 33.
                            int quantized = QuantizeFloat(*(float*)toField);
                            stream.SerializeInt(ref quantized, 18);
                            break;
                    }
                }

                return isMatch;
            }

            /// <summary>
            /// Writes an actor: a tag-0 group of index, actor number, sim tick, server sim tick and
            /// ping, and in full snapshots a second group with the processing sim tick. Example: an
            /// actor whose ping alone changed costs 2 header bits, four 1-bit match flags and 33
            /// bits for ping, 39 in all.
            /// </summary>
            public unsafe void DeltaCompressActor(BitStreamWriter stream, Actor from, ref Actor to, bool force, bool full, int tag = 0)
            {
                // Always serialized fields. Ignore from state.

                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                // The Equals chain stops at the first difference. Any difference sends the whole
                // group, and the unchanged fields inside it still cost 1 bit each.
                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            if (partialMatch && !from.actorIndex.Equals(to.actorIndex)) { partialMatch = false; }
                            else if (partialMatch && !from.actorNr.Equals(to.actorNr)) { partialMatch = false; }
                            else if (partialMatch && !from.simTick.Equals(to.simTick)) { partialMatch = false; }
                            else if (partialMatch && !from.serverSimTick.Equals(to.serverSimTick)) { partialMatch = false; }
                            else if (partialMatch && !from.ping.Equals(to.ping)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                // An unchanged group costs this single 1 bit; the reader then copies every field
                // of the group from its base.
                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    // A 0 bit and then the force bit start a sent group. The reader needs the
                    // force bit because each field below was encoded according to it.
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0: // No tag
                            int fromActorIndex = from.actorIndex;
                            int toActorIndex = to.actorIndex;
                            
                            // Each field writes its own flag, so an unchanged field inside a sent
                            // group costs 1 bit.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorIndex, &toActorIndex, force);

                            int fromActorNr = from.actorNr;
                            int toActorNr = to.actorNr;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorNr, &toActorNr, force);

                            int fromSimTick = (int)from.simTick;
                            int toSimTick = (int)to.simTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSimTick, &toSimTick, force);

                            int fromserverSimTick = (int)from.serverSimTick;
                            int toServerSimTick = (int)to.serverSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromserverSimTick, &toServerSimTick, force);

                            int fromPing = (int)from.ping;
                            int toPing = (int)to.ping;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPing, &toPing, force);

                            break;
                    }
                }

                // The full-only group repeats the pattern with its own header. A reader with full
                // set expects it and one without does not, so full must be the same on both ends.
                if (full)
                {
                    bool skip2 = true;
                    bool exitPartialMatch2 = false;
                    partialMatch = false;

                    if (!force)
                    {
                        // Check if object is dirty first.
                        partialMatch = true;

                        switch (tag)
                        {
                            case 0: // Full tag
                                if (partialMatch && !from.processingSimTick.Equals(to.processingSimTick)) { partialMatch = false; }
                                else
                                {
                                }
                                break;
                        }
                    }
                    else
                    {
                        partialMatch = false;
                    }

                    if (partialMatch && !force)
                    {
                        stream.SerializeBool(ref skip2);
                    }
                    else
                    {
                        stream.SerializeBool(ref exitPartialMatch2);
                        stream.SerializeBool(ref force);

                        switch (tag)
                        {
                            case 0:
                                int fromProcessingSimTick = (int)from.processingSimTick;
                                int toProcessingSimTick = (int)to.processingSimTick;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromProcessingSimTick, &toProcessingSimTick, force);
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes one tagged group of entity fields; the same method serves tags 0 to 4. The
            /// full part below is emitted whenever full is set, also alongside tags 1 to 4. For
            /// those tags its switch has no case, so it costs only its header: 1 bit, or 2 when
            /// forced.
            /// </summary>
            public unsafe void DeltaCompressEntity(BitStreamWriter stream, Entity from, ref Entity to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        // Tag 0 check over 17 identity and shape fields. The reader relies on
                        // entityType, actorNr and entityReferenceCount from this group for choices
                        // made after it.
                        case 0: // Entity tag
                            if (partialMatch && !from.id.Equals(to.id)) { partialMatch = false; }
                            else if (partialMatch && !from.actorNr.Equals(to.actorNr)) { partialMatch = false; }
                            else if (partialMatch && !from.inputID.Equals(to.inputID)) { partialMatch = false; }
                            else if (partialMatch && !from.tag.Equals(to.tag)) { partialMatch = false; }
                            else if (partialMatch && !from.entityType.Equals(to.entityType)) { partialMatch = false; }
                            else if (partialMatch && !from.interactionLayer.Equals(to.interactionLayer)) { partialMatch = false; }
                            else if (partialMatch && !from.teamColor.Equals(to.teamColor)) { partialMatch = false; }
                            else if (partialMatch && !from.entityFlag.Equals(to.entityFlag)) { partialMatch = false; }
                            else if (partialMatch && !from.mass.Equals(to.mass)) { partialMatch = false; }
                            else if (partialMatch && !from._colliderOffset.Equals(to._colliderOffset)) { partialMatch = false; }
                            else if (partialMatch && !from.tweenBreak.Equals(to.tweenBreak)) { partialMatch = false; }
                            else if (partialMatch && !from.entityReferenceCount.Equals(to.entityReferenceCount)) { partialMatch = false; }
                            else if (partialMatch && !from.facingRight.Equals(to.facingRight)) { partialMatch = false; }
                            else if (partialMatch && !from.glanceType.Equals(to.glanceType)) { partialMatch = false; }
                            else if (partialMatch && !from.colliderVolumeType.Equals(to.colliderVolumeType)) { partialMatch = false; }
                            else if (partialMatch && !from.dim.Equals(to.dim)) { partialMatch = false; }
                            else if (partialMatch && !from.radius.Equals(to.radius)) { partialMatch = false; }
                                break;
                        
                        // Tag 1 check over nine combat fields, reached only for player entities.
                        case 1: // Combat tag
                            if (partialMatch && !from.didJump.Equals(to.didJump)) { partialMatch = false; }
                            else if (partialMatch && !from.attackTime.Equals(to.attackTime)) { partialMatch = false; }
                            else if (partialMatch && !from.timeOfAttackStart.Equals(to.timeOfAttackStart)) { partialMatch = false; }
                            else if (partialMatch && !from.timeOfAttackEnd.Equals(to.timeOfAttackEnd)) { partialMatch = false; }
                            else if (partialMatch && !from.timeOfAttackCooldownFinish.Equals(to.timeOfAttackCooldownFinish)) { partialMatch = false; }
                            else if (partialMatch && !from.invincibilityTime.Equals(to.invincibilityTime)) { partialMatch = false; }
                            else if (partialMatch && !from.respawnTime.Equals(to.respawnTime)) { partialMatch = false; }
                            else if (partialMatch && !from.mainAttackType.Equals(to.mainAttackType)) { partialMatch = false; }
                            else if (partialMatch && !from.attackType.Equals(to.attackType)) { partialMatch = false; }
                            break;
                        
                        // Tag 2 check over 19 movement fields; flaps are not part of it and are
                        // sent separately without a flag.
                        case 2: // Movement Force tag
                            if (partialMatch && !from.pos.Equals(to.pos)) { partialMatch = false; }
                            else if (partialMatch && !from.dP.Equals(to.dP)) { partialMatch = false; }
                            else if (partialMatch && !from.ddP.Equals(to.ddP)) { partialMatch = false; }
                            else if (partialMatch && !from.rotationInRadians.Equals(to.rotationInRadians)) { partialMatch = false; }
                            else if (partialMatch && !from.localPos.Equals(to.localPos)) { partialMatch = false; }
                            else if (partialMatch && !from.timeSinceLastFlap.Equals(to.timeSinceLastFlap)) { partialMatch = false; }
                            else if (partialMatch && !from.flapFrames.Equals(to.flapFrames)) { partialMatch = false; }
                            else if (partialMatch && !from.dashTime.Equals(to.dashTime)) { partialMatch = false; }
                            else if (partialMatch && !from.glanceTime.Equals(to.glanceTime)) { partialMatch = false; }
                            else if (partialMatch && !from.jumpNormal.Equals(to.jumpNormal)) { partialMatch = false; }
                            else if (partialMatch && !from.jumpSimTick.Equals(to.jumpSimTick)) { partialMatch = false; }
                            else if (partialMatch && !from.lastGroundedSimTick.Equals(to.lastGroundedSimTick)) { partialMatch = false; }
                            else if (partialMatch && !from.attackSimTick.Equals(to.attackSimTick)) { partialMatch = false; }
                            else if (partialMatch && !from.jumpReleased.Equals(to.jumpReleased)) { partialMatch = false; }
                            else if (partialMatch && !from.inJumpCutoff.Equals(to.inJumpCutoff)) { partialMatch = false; }
                            else if (partialMatch && !from.simTickSpawned.Equals(to.simTickSpawned)) { partialMatch = false; }
                            else if (partialMatch && !from.flapForce.Equals(to.flapForce)) { partialMatch = false; }
                            else if (partialMatch && !from.attackStartedFacingRight.Equals(to.attackStartedFacingRight)) { partialMatch = false; }
                            else if (partialMatch && !from.berryDepositInteractionType.Equals(to.berryDepositInteractionType)) { partialMatch = false; }
                            break;
                        
                        // Tag 3 check is exact while the values below are quantized, so even a
                        // change finer than 1/512 sends the group.
                        case 3: // Branch Entity tag
                            if (partialMatch && !from.pos.Equals(to.pos)) { partialMatch = false; }
                            else if (partialMatch && !from.dP.Equals(to.dP)) { partialMatch = false; }
                            else if (partialMatch && !from.rotationInRadians.Equals(to.rotationInRadians)) { partialMatch = false; }
                            break;
                        
                        // Tag 4 check: the tag-3 fields plus acceleration and local position.
                        case 4: // Basic Entity tag
                            if (partialMatch && !from.pos.Equals(to.pos)) { partialMatch = false; }
                            else if (partialMatch && !from.dP.Equals(to.dP)) { partialMatch = false; }
                            else if (partialMatch && !from.ddP.Equals(to.ddP)) { partialMatch = false; }
                            else if (partialMatch && !from.rotationInRadians.Equals(to.rotationInRadians)) { partialMatch = false; }
                            else if (partialMatch && !from.localPos.Equals(to.localPos)) { partialMatch = false; }
                            else
                            {
                            }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                // skip is the 1 bit written for an unchanged group, exitPartialMatch the 0 bit
                // that starts a sent one.
                bool skip = true;
                bool exitPartialMatch = false;


                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        // Fields are written in the order of the check above, and the reader
                        // decodes them in this same order. A new field must go at the same spot in
                        // the check, in this block, and in the reader's copy and decode blocks.
                        case 0: // Entity tag
                            int fromId = (int)from.id;
                            int toId = (int)to.id;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromId, &toId, force);

                            int fromActorNr = (int)from.actorNr;
                            int toActorNr = (int)to.actorNr;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorNr, &toActorNr, force);

                            int fromInputId = (int)from.inputID;
                            int toInputId = (int)to.inputID;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInputId, &toInputId, force);

                            // Byte and bool fields bypass DeltaCompress32BitField: a 1-bit flag,
                            // then on change or force the raw value in 8 bits, so a changed bool
                            // costs 9 bits.
                            if (!force && from.tag == to.tag)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.tag);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            int fromType = (int)from.entityType;
                            int toType = (int)to.entityType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromType, &toType, force);

                            int fromInteractionLayer = (int)from.interactionLayer;
                            int toInteractionLayer = (int)to.interactionLayer;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInteractionLayer, &toInteractionLayer, force);

                            int fromTeamColor = (int)from.teamColor;
                            int toTeamColor = (int)to.teamColor;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeamColor, &toTeamColor, force);

                            int fromFlags = (int)from.entityFlag;
                            int toFlags = (int)to.entityFlag;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromFlags, &toFlags, force);

                            float fromMass = from.mass;
                            float toMass = to.mass;

                            // Floats are coded by reinterpreting their 32 bits as an int through a
                            // pointer cast, so the value arrives bit-exact.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromMass, (int*)&toMass, force);

                            Math.Vector2 frOff = from._colliderOffset;
                            Math.Vector2 toOff = to._colliderOffset;

                            // Vectors go as two separate fields, x then y, each with its own flag.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frOff.x, (int*)&toOff.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frOff.y, (int*)&toOff.y, force);

                            int fromTweenBreak = from.tweenBreak;
                            int toTweenBreak = to.tweenBreak;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTweenBreak, &toTweenBreak, force);

                            int fromEntityReferenceCount = from.entityReferenceCount;
                            int toEntityReferenceCount = to.entityReferenceCount;

                            // The reference id loop in DeltaCompressEntity<T, U> uses this count
                            // on the reading side, so it has to travel in tag 0, which precedes
                            // that loop.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromEntityReferenceCount, &toEntityReferenceCount, force);

                            if (!force && from.facingRight == to.facingRight)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.facingRight);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            int fromGlanceType = (int)from.glanceType;
                            int toGlanceType = (int)to.glanceType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGlanceType, &toGlanceType, force);

                            int fromColliderVolumeType = (int)from.colliderVolumeType;
                            int toColliderVolumeType = (int)to.colliderVolumeType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromColliderVolumeType, &toColliderVolumeType, force);

                            Math.Vector2 frDim = from.dim;
                            Math.Vector2 toDim = to.dim;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frDim.x, (int*)&toDim.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frDim.y, (int*)&toDim.y, force);

                            float fromRadius = from.radius;
                            float toRadius = to.radius;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromRadius, (int*)&toRadius, force);
                            break;
                        
                        // Tag 1 values in the order the check lists them, starting with a bool
                        // that takes an 8-bit payload.
                        case 1: // Combat tag
                            if (!force && from.didJump == to.didJump)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.didJump);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            float fromAttackTime = from.attackTime;
                            float toAttackTime = to.attackTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromAttackTime, (int*)&toAttackTime, force);


                            float fromTimeOfAttackStart = from.timeOfAttackStart;
                            float toTimeOfAttackStart = to.timeOfAttackStart;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeOfAttackStart, (int*)&toTimeOfAttackStart, force);


                            float fromTimeOfAttackEnd = from.timeOfAttackEnd;
                            float toTimeOfAttackEnd = to.timeOfAttackEnd;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeOfAttackEnd, (int*)&toTimeOfAttackEnd, force);


                            float fromTimeOfAttackCooldownFinish = from.timeOfAttackCooldownFinish;
                            float toTimeOfAttackCooldownFinish = to.timeOfAttackCooldownFinish;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeOfAttackCooldownFinish, (int*)&toTimeOfAttackCooldownFinish, force);


                            float fromInvincibilityTime = from.invincibilityTime;
                            float toInvincibilityTime = to.invincibilityTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromInvincibilityTime, (int*)&toInvincibilityTime, force);


                            float fromRespawnTime = from.respawnTime;
                            float toRespawnTime = to.respawnTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromRespawnTime, (int*)&toRespawnTime, force);


                            int fromMainAttackType = (int)from.mainAttackType;
                            int toMainAttackType = (int)to.mainAttackType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromMainAttackType, &toMainAttackType, force);


                            int fromAttackType = (int)from.attackType;
                            int toAttackType = (int)to.attackType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAttackType, &toAttackType, force);
                            break;
                        
                        // Tag 2 at full precision: each vector as two plain floats, ticks as
                        // 32-bit ints, bools as 1 or 9 bits.
                        case 2: // Movement Force tag
                            Math.Vector2 fromPos = from.pos;
                            Math.Vector2 toPos = to.pos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromPos.x, (int*)&toPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromPos.y, (int*)&toPos.y, force);
                            

                            Math.Vector2 fromdP = from.dP;
                            Math.Vector2 todP = to.dP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromdP.x, (int*)&todP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromdP.y, (int*)&todP.y, force);
                            

                            Math.Vector2 fromddP = from.ddP;
                            Math.Vector2 toddP = to.ddP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromddP.x, (int*)&toddP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromddP.y, (int*)&toddP.y, force);


                            float fromRotationInRadians = from.rotationInRadians;
                            float toRotationInRadians = to.rotationInRadians;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromRotationInRadians, (int*)&toRotationInRadians, force);


                            Math.Vector2 fromLocalPos = from.localPos;
                            Math.Vector2 toLocalPos = to.localPos; 

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLocalPos.x, (int*)&toLocalPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLocalPos.y, (int*)&toLocalPos.y, force);

                            float fromTimeSinceLastFlap = from.timeSinceLastFlap;
                            float toTimeSinceLastFlap = to.timeSinceLastFlap;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeSinceLastFlap, (int*)&toTimeSinceLastFlap, force);

                            int fromFlapFrames = from.flapFrames;
                            int toFlapFrames = to.flapFrames;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromFlapFrames, &toFlapFrames, force);

                            float fromDashTime = from.dashTime;
                            float toDashTime = to.dashTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromDashTime, (int*)&toDashTime, force);

                            float fromGlanceTime = from.glanceTime;
                            float toGlanceTime = to.glanceTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromGlanceTime, (int*)&toGlanceTime, force);

                            Math.Vector2 fromJumpNormal = from.jumpNormal;
                            Math.Vector2 toJumpNormal = to.jumpNormal;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromJumpNormal.x, (int*)&toJumpNormal.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromJumpNormal.y, (int*)&toJumpNormal.y, force);


                            // Unsigned ticks are cast to int for the pointer call; the reader
                            // casts them back to uint, restoring the same bits.
                            int fromJumpSimTick = (int)from.jumpSimTick;
                            int toJumpSimTick = (int)to.jumpSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromJumpSimTick, &toJumpSimTick, force);

                            int fromLastGroundedSimTick = (int)from.lastGroundedSimTick;
                            int toLastGroundedSimTick = (int)to.lastGroundedSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastGroundedSimTick, &toLastGroundedSimTick, force);

                            int fromAttackSimTick = (int)from.attackSimTick;
                            int toAttackSimTick = (int)to.attackSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAttackSimTick, &toAttackSimTick, force);

                            // The two jump flags use the bool layout: 1 bit when unchanged, 9 bits
                            // when changed or forced.
                            if (!force && from.jumpReleased == to.jumpReleased)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.jumpReleased);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            if (!force && from.inJumpCutoff == to.inJumpCutoff)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.inJumpCutoff);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            int fromSimTickSpawned = (int)from.simTickSpawned;
                            int toSimTickSpawned = (int)to.simTickSpawned;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSimTickSpawned, &toSimTickSpawned, force);


                            float fromFlapForce = from.flapForce;
                            float toFlapForce = to.flapForce;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromFlapForce, (int*)&toFlapForce, force);

                            if (!force && from.attackStartedFacingRight == to.attackStartedFacingRight)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.attackStartedFacingRight);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            int fromBerryDepositInteractionType = (int)from.berryDepositInteractionType;
                            int toBerryDepositInteractionType = (int)to.berryDepositInteractionType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromBerryDepositInteractionType, &toBerryDepositInteractionType, force);
                            break;
                        
                        // Tag 3 uses QuantizedFloat, so a changed component costs 19 bits instead
                        // of 33, at 1/512 resolution over about ±256; forced snapshots send the
                        // raw 32 bits instead. Example: a branch entity whose x alone moved costs
                        // 2 header bits, 19 for x and 4 match bits, 25 in all.
                        case 3: // Branch Entity tag
                            Math.Vector2 fromBranchPos = from.pos;
                            Math.Vector2 toBranchPos = to.pos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchPos.x, (int*)&toBranchPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchPos.y, (int*)&toBranchPos.y, force);

                            Math.Vector2 fromBranchdP = from.dP;
                            Math.Vector2 toBranchdP = to.dP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchdP.x, (int*)&toBranchdP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchdP.y, (int*)&toBranchdP.y, force);

                            float fromBranchRotation = from.rotationInRadians;
                            float toBranchRotation = to.rotationInRadians;

                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchRotation, (int*)&toBranchRotation, force);
                            break;
                        
                        // Tag 4 keeps full precision for the tag-3 fields plus acceleration and
                        // local position.
                        case 4: // Basic entity tag
                            Math.Vector2 frPos = from.pos;
                            Math.Vector2 toPos2 = to.pos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frPos.x, (int*)&toPos2.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frPos.y, (int*)&toPos2.y, force);

                            Math.Vector2 frdP2 = from.dP;
                            Math.Vector2 todP2 = to.dP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frdP2.x, (int*)&todP2.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frdP2.y, (int*)&todP2.y, force);

                            Math.Vector2 frddP = from.ddP;
                            Math.Vector2 toddP2 = to.ddP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frddP.x, (int*)&toddP2.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frddP.y, (int*)&toddP2.y, force);

                            float fromBasicRotation = from.rotationInRadians;
                            float toBasicRotation = to.rotationInRadians;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBasicRotation, (int*)&toBasicRotation, force);

                            Math.Vector2 frlPos = from.localPos;
                            Math.Vector2 tolPos = to.localPos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frlPos.x, (int*)&tolPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&frlPos.y, (int*)&tolPos.y, force);
                            break;
                    }
                }

                // Full-only entity group of 17 fields, inUse among them. For tags other than 0 the
                // switches below have no case, so only the header is written.
                if (full)
                {
                    bool skip2 = true;
                    bool exitPartialMatch2 = false;
                    partialMatch = false;

                    if (!force)
                    {
                        // Check if object is dirty first.
                        partialMatch = true;

                        switch (tag)
                        {
                            case 0: // Full tag
                                if (partialMatch && !from.inUse.Equals(to.inUse)) { partialMatch = false; }
                                else if (partialMatch && !from.gateEnteredId.Equals(to.gateEnteredId)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeCanRideSnail.Equals(to.serverTimeCanRideSnail)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeForSnailToFinishEating.Equals(to.serverTimeForSnailToFinishEating)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeToTransform.Equals(to.serverTimeToTransform)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeTillNextDust.Equals(to.serverTimeTillNextDust)) { partialMatch = false; }
                                else if (partialMatch && !from.selectedUpgradeIndex.Equals(to.selectedUpgradeIndex)) { partialMatch = false; }
                                else if (partialMatch && !from.interactingEntityId.Equals(to.interactingEntityId)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeToEndBerryDepositInteraction.Equals(to.serverTimeToEndBerryDepositInteraction)) { partialMatch = false; }
                                else if (partialMatch && !from.warpDirection.Equals(to.warpDirection)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeToRemove.Equals(to.serverTimeToRemove)) { partialMatch = false; }
                                else if (partialMatch && !from.deathPosition.Equals(to.deathPosition)) { partialMatch = false; }
                                else if (partialMatch && !from.startSpawnTime.Equals(to.startSpawnTime)) { partialMatch = false; }
                                else if (partialMatch && !from.triggeredNewAttack.Equals(to.triggeredNewAttack)) { partialMatch = false; }
                                else if (partialMatch && !from._colliderDirty.Equals(to._colliderDirty)) { partialMatch = false; }
                                else if (partialMatch && !from.berryCount.Equals(to.berryCount)) { partialMatch = false; }
                                else if (partialMatch && !from.hitBoxType.Equals(to.hitBoxType)) { partialMatch = false; }
                                else
                                {

                                }
                                break;
                        }
                    }
                    else
                    {
                        partialMatch = false;
                    }

                    if (partialMatch && !force)
                    {
                        stream.SerializeBool(ref skip2);
                    }
                    else
                    {
                        stream.SerializeBool(ref exitPartialMatch2);
                        stream.SerializeBool(ref force);

                        switch (tag)
                        {
                            case 0: // Full tag
                                // inUse travels here as well as in the slot command. On the
                                // reading side the decoded value replaces the inUse that
                                // ReadEntities set before decoding.
                                if (!force && from.inUse == to.inUse)
                                {
                                    stream.SerializeByte(ref match, 1);
                                }
                                else
                                {
                                    byte tos = Convert.ToByte(to.inUse);

                                    stream.SerializeByte(ref noMatch, 1);
                                    stream.SerializeByte(ref tos, 8);
                                }


                                // gateEnteredId and the other unsigned ids are cast to int for the
                                // call and back to uint by the reader.
                                int fromGateEnteredId = (int)from.gateEnteredId;
                                int toGateEnteredId = (int)to.gateEnteredId;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGateEnteredId, &toGateEnteredId, force);


                                float fromServerTimeCanRideSnail = from.serverTimeCanRideSnail;
                                float toServerTimeCanRideSnail = to.serverTimeCanRideSnail;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeCanRideSnail, (int*)&toServerTimeCanRideSnail, force);


                                float fromServerTimeForSnailToFinishEating = from.serverTimeForSnailToFinishEating;
                                float toServerTimeForSnailToFinishEating = to.serverTimeForSnailToFinishEating;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeForSnailToFinishEating, (int*)&toServerTimeForSnailToFinishEating, force);


                                float fromServerTimeToTransform = from.serverTimeToTransform;
                                float toServerTimeToTransform = to.serverTimeToTransform;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToTransform, (int*)&toServerTimeToTransform, force);


                                float fromServerTimeTillNextDust = from.serverTimeTillNextDust;
                                float toServerTimeTillNextDust = to.serverTimeTillNextDust;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeTillNextDust, (int*)&toServerTimeTillNextDust, force);


                                int fromSelectedUpgradeIndex = (int)from.selectedUpgradeIndex;
                                int toSelectedUpgradeIndex = (int)to.selectedUpgradeIndex;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSelectedUpgradeIndex, &toSelectedUpgradeIndex, force);

                                int fromInteractingEntityId = (int)from.interactingEntityId;
                                int toInteractingEntityId = (int)to.interactingEntityId;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInteractingEntityId, &toInteractingEntityId, force);


                                float fromServerTimeToEndBerryDepositInteraction = from.serverTimeToEndBerryDepositInteraction;
                                float toServerTimeToEndBerryDepositInteraction = to.serverTimeToEndBerryDepositInteraction;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToEndBerryDepositInteraction, (int*)&toServerTimeToEndBerryDepositInteraction, force);


                                int fromWarpDirection = (int)from.warpDirection;
                                int toWarpDirection = (int)to.warpDirection;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromWarpDirection, &toWarpDirection, force);


                                float fromServerTimeToRemove = from.serverTimeToRemove;
                                float toServerTimeToRemove = to.serverTimeToRemove;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToRemove, (int*)&toServerTimeToRemove, force);


                                Math.Vector2 fromDeathPosition = from.deathPosition;
                                Math.Vector2 toDeathPosition = to.deathPosition;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromDeathPosition.x, (int*)&toDeathPosition.x, force);
                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromDeathPosition.y, (int*)&toDeathPosition.y, force);


                                float fromStartSpawnTime = from.startSpawnTime;
                                float toStartSpawnTime = to.startSpawnTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromStartSpawnTime, (int*)&toStartSpawnTime, force);

                                if (!force && from.triggeredNewAttack == to.triggeredNewAttack)
                                {
                                    stream.SerializeByte(ref match, 1);
                                }
                                else
                                {
                                    byte tos = Convert.ToByte(to.triggeredNewAttack);

                                    stream.SerializeByte(ref noMatch, 1);
                                    stream.SerializeByte(ref tos, 8);
                                }

                                if (!force && from._colliderDirty == to._colliderDirty)
                                {
                                    stream.SerializeByte(ref match, 1);
                                }
                                else
                                {
                                    byte tos = Convert.ToByte(to._colliderDirty);

                                    stream.SerializeByte(ref noMatch, 1);
                                    stream.SerializeByte(ref tos, 8);
                                }


                                int fromBerryCount = (int)from.berryCount;
                                int toBerryCount = (int)to.berryCount;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromBerryCount, &toBerryCount, force);


                                int fromHitBoxType = (int)from.hitBoxType;
                                int toHitBoxType = (int)to.hitBoxType;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromHitBoxType, &toHitBoxType, force);
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the top-level state: a tag-0 group of 16 fields such as level ids, mode,
            /// entity counts, server time and flags, and in full snapshots a group of 7 fields with
            /// timings, packet size and the near-win flag.
            /// </summary>
            public unsafe void DeltaCompressGameState(BitStreamWriter stream, GameState from, ref GameState to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            // serverTime is part of this group, so any change in it between base
                            // and target sends all 16 fields.
                            if (partialMatch && !from.levelId.Equals(to.levelId)) { partialMatch = false; }
                            else if (partialMatch && !from.selectedLevelId.Equals(to.selectedLevelId)) { partialMatch = false; }
                            else if (partialMatch && !from.matchType.Equals(to.matchType)) { partialMatch = false; }
                            else if (partialMatch && !from.gameMode.Equals(to.gameMode)) { partialMatch = false; }
                            else if (partialMatch && !from.staticEntityCount.Equals(to.staticEntityCount)) { partialMatch = false; }
                            else if (partialMatch && !from.dynamicEntityCount.Equals(to.dynamicEntityCount)) { partialMatch = false; }
                            else if (partialMatch && !from.actorCount.Equals(to.actorCount)) { partialMatch = false; }
                            else if (partialMatch && !from.playerCount.Equals(to.playerCount)) { partialMatch = false; }
                            else if (partialMatch && !from.gateCount.Equals(to.gateCount)) { partialMatch = false; }
                            else if (partialMatch && !from.serverTime.Equals(to.serverTime)) { partialMatch = false; }
                            else if (partialMatch && !from.paused.Equals(to.paused)) { partialMatch = false; }
                            else if (partialMatch && !from.startGameCountdown.Equals(to.startGameCountdown)) { partialMatch = false; }
                            else if (partialMatch && !from.totalMatchCount.Equals(to.totalMatchCount)) { partialMatch = false; }
                            else if (partialMatch && !from.levelBreak.Equals(to.levelBreak)) { partialMatch = false; }
                            else if (partialMatch && !from.inMatch.Equals(to.inMatch)) { partialMatch = false; }
                            else if (partialMatch && !from.audioEnabled.Equals(to.audioEnabled)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0:
                            int fromLevelId = from.levelId;
                            int toLevelId = to.levelId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLevelId, &toLevelId, force);


                            int fromSelectedLevelId = from.selectedLevelId;
                            int toSelectedLevelId = to.selectedLevelId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSelectedLevelId, &toSelectedLevelId, force);


                            int fromMatchType = (int)from.matchType;
                            int toMatchType = (int)to.matchType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromMatchType, &toMatchType, force);


                            int fromGameMode = (int)from.gameMode;
                            int toGameMode = (int)to.gameMode;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGameMode, &toGameMode, force);


                            int fromStaticEntityCount = from.staticEntityCount;
                            int toStaticEntityCount = to.staticEntityCount;

                            // staticEntityCount must arrive before the entity section, because it
                            // sets where delta snapshots start their slot loop on both sides.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromStaticEntityCount, &toStaticEntityCount, force);


                            int fromDynamicEntityCount = from.dynamicEntityCount;
                            int toDynamicEntityCount = to.dynamicEntityCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromDynamicEntityCount, &toDynamicEntityCount, force);


                            int fromActorCount = from.actorCount;
                            int toActorCount = to.actorCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorCount, &toActorCount, force);


                            int fromPlayerCount = from.playerCount;
                            int toPlayerCount = to.playerCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPlayerCount, &toPlayerCount, force);


                            int fromGateCount = (int)from.gateCount;
                            int toGateCount = (int)to.gateCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGateCount, &toGateCount, force);


                            float fromServerTime = from.serverTime;
                            float toServerTime = to.serverTime;

                            // serverTime is a float coded bit-exact.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTime, (int*)&toServerTime, force);

                            if (!force && from.paused == to.paused)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.paused);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }


                            int fromStartGameCountdown = from.startGameCountdown;
                            int toStartGameCountdown = to.startGameCountdown;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromStartGameCountdown, &toStartGameCountdown, force);


                            int fromTotalMatchCount = from.totalMatchCount;
                            int toTotalMatchCount = to.totalMatchCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTotalMatchCount, &toTotalMatchCount, force);


                            int fromLevelBreak = from.levelBreak;
                            int toLevelBreak = to.levelBreak;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLevelBreak, &toLevelBreak, force);

                            if (!force && from.inMatch == to.inMatch)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.inMatch);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            if (!force && from.audioEnabled == to.audioEnabled)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.audioEnabled);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }
                            break;
                    }
                }

                // Full-only group of 7 fields; without full, the reader leaves these fields of
                // `to` as they were.
                if (full)
                {
                    bool skip2 = true;
                    bool exitPartialMatch2 = false;
                    partialMatch = false;

                    if (!force)
                    {
                        // Check if object is dirty first.
                        partialMatch = true;

                        switch (tag)
                        {
                            case 0: // Full tag
                                if (partialMatch && !from.serverTimeToStartGame.Equals(to.serverTimeToStartGame)) { partialMatch = false; }
                                else if (partialMatch && !from.serverTimeForSnailLook.Equals(to.serverTimeForSnailLook)) { partialMatch = false; }
                                else if (partialMatch && !from.resetDelay.Equals(to.resetDelay)) { partialMatch = false; }
                                else if (partialMatch && !from.resetDuration.Equals(to.resetDuration)) { partialMatch = false; }
                                else if (partialMatch && !from.totalTime.Equals(to.totalTime)) { partialMatch = false; }
                                else if (partialMatch && !from.lastPacketSize.Equals(to.lastPacketSize)) { partialMatch = false; }
                                else if (partialMatch && !from.nearWinCondition.Equals(to.nearWinCondition)) { partialMatch = false; }
                                else
                                {
                                }
                                break;
                        }
                    }
                    else
                    {
                        partialMatch = false;
                    }

                    if (partialMatch && !force)
                    {
                        stream.SerializeBool(ref skip2);
                    }
                    else
                    {
                        stream.SerializeBool(ref exitPartialMatch2);
                        stream.SerializeBool(ref force);

                        switch (tag)
                        {
                            case 0: // Full tag
                                float fromServerTimeToStartGame = from.serverTimeToStartGame;
                                float toServerTimeToStartGame = to.serverTimeToStartGame;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToStartGame, (int*)&toServerTimeToStartGame, force);


                                float fromServerTimeForSnailLook = from.serverTimeForSnailLook;
                                float toServerTimeForSnailLook = to.serverTimeForSnailLook;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeForSnailLook, (int*)&toServerTimeForSnailLook, force);


                                float fromResetDelay = from.resetDelay;
                                float toResetDelay = to.resetDelay;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromResetDelay, (int*)&toResetDelay, force);


                                float fromResetDuration = from.resetDuration;
                                float toResetDuration = to.resetDuration;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromResetDuration, (int*)&toResetDuration, force);


                                float fromTotalTime = from.totalTime;
                                float toTotalTime = to.totalTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTotalTime, (int*)&toTotalTime, force);


                                int fromLastPacketSize = from.lastPacketSize;
                                int toLastPacketSize = to.lastPacketSize;

                                // lastPacketSize is coded like any other 32-bit int.
                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastPacketSize, &toLastPacketSize, force);

                                if (!force && from.nearWinCondition == to.nearWinCondition)
                                {
                                    stream.SerializeByte(ref match, 1);
                                }
                                else
                                {
                                    byte tos = Convert.ToByte(to.nearWinCondition);

                                    stream.SerializeByte(ref noMatch, 1);
                                    stream.SerializeByte(ref tos, 8);
                                }
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes a team: a tag-0 group of color, black-team flag, match points and last
            /// deposit id, and in full snapshots berry count, queen kills, snail-win flag, base
            /// position and last alert time. Example: a change to matchPoints alone costs 2 header
            /// bits, 1 for color, 1 for the black-team flag, 9 for the points and 1 for the deposit
            /// id, 14 in all.
            /// </summary>
            public unsafe void DeltaCompressTeam(BitStreamWriter stream, Team from, ref Team to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            if (partialMatch && !from.color.Equals(to.color)) { partialMatch = false; }
                            else if (partialMatch && !from.blackTeam.Equals(to.blackTeam)) { partialMatch = false; }
                            else if (partialMatch && !from.matchPoints.Equals(to.matchPoints)) { partialMatch = false; }
                            else if (partialMatch && !from.lastBerryDepositEntityId.Equals(to.lastBerryDepositEntityId)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);


                    switch (tag)
                    {
                        case 0:
                            int fromColor = (int)from.color;
                            int toColor = (int)to.color;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromColor, &toColor, force);

                            if (!force && from.blackTeam == to.blackTeam)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.blackTeam);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            // matchPoints is a byte, so it uses the bool-style 8-bit payload
                            // rather than a 32-bit field.
                            if (!force && from.matchPoints == to.matchPoints)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.matchPoints);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            int fromLastBerryDepositIds = (int)from.lastBerryDepositEntityId;
                            int toLastBerryDepositIds = (int)to.lastBerryDepositEntityId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastBerryDepositIds, &toLastBerryDepositIds, force);
                            break;
                    }
                }

                // Full team group: counts and the alert time bit-exact, the snail-win flag as 1 or
                // 9 bits.
                if (full)
                {
                    bool skip2 = true;
                    bool exitPartialMatch2 = false;
                    partialMatch = false;

                    if (!force)
                    {
                        // Check if object is dirty first.
                        partialMatch = true;

                        switch (tag)
                        {
                            case 0: // Full tag
                                if (partialMatch && !from.berryCount.Equals(to.berryCount)) { partialMatch = false; }
                                else if (partialMatch && !from.queenKills.Equals(to.queenKills)) { partialMatch = false; }
                                else if (partialMatch && !from.snailWin.Equals(to.snailWin)) { partialMatch = false; }
                                else if (partialMatch && !from.basePos.Equals(to.basePos)) { partialMatch = false; }
                                else if (partialMatch && !from.lastAlertTime.Equals(to.lastAlertTime)) { partialMatch = false; }
                                else
                                {
                                }
                                break;
                        }
                    }
                    else
                    {
                        partialMatch = false;
                    }

                    if (partialMatch && !force)
                    {
                        stream.SerializeBool(ref skip2);
                    }
                    else
                    {
                        stream.SerializeBool(ref exitPartialMatch2);
                        stream.SerializeBool(ref force);

                        switch (tag)
                        {
                            case 0: // Full tag
                                int fromBerryCount = from.berryCount;
                                int toBerryCount = to.berryCount;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromBerryCount, &toBerryCount, force);


                                int fromQueenKills = from.queenKills;
                                int toQueenKills = to.queenKills;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromQueenKills, &toQueenKills, force);

                                if (!force && from.snailWin == to.snailWin)
                                {
                                    stream.SerializeByte(ref match, 1);
                                }
                                else
                                {
                                    byte tos = Convert.ToByte(to.snailWin);

                                    stream.SerializeByte(ref noMatch, 1);
                                    stream.SerializeByte(ref tos, 8);
                                }


                                // basePos in the compressed group; DeltaCompressTeam<T, U> writes
                                // it raw once more after the spawn lists.
                                Math.Vector2 fromBaseVector = from.basePos;
                                Math.Vector2 toBaseVector = to.basePos;
                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBaseVector.x, (int*)&toBaseVector.x, force);
                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBaseVector.y, (int*)&toBaseVector.y, force);


                                float fromLastAlertTime = from.lastAlertTime;
                                float lastAlertTime = to.lastAlertTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastAlertTime, (int*)&lastAlertTime, force);
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes a player: a tag-0 group of ten fields and, in full snapshots, a group of
            /// seven input and party fields. The id pair, strings and input buffer are added
            /// afterwards by DeltaCompressPlayer&lt;T, U&gt;.
            /// </summary>
            public unsafe void DeltaCompressPlayer(BitStreamWriter stream, Player from, ref Player to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            if (partialMatch && !from.playerIndex.Equals(to.playerIndex)) { partialMatch = false; }
                            else if (partialMatch && !from.ready.Equals(to.ready)) { partialMatch = false; }
                            else if (partialMatch && !from.partyLeader.Equals(to.partyLeader)) { partialMatch = false; }
                            else if (partialMatch && !from.type.Equals(to.type)) { partialMatch = false; }
                            else if (partialMatch && !from.entitySkin.Equals(to.entitySkin)) { partialMatch = false; }
                            else if (partialMatch && !from.team.Equals(to.team)) { partialMatch = false; }
                            else if (partialMatch && !from.superlativeVote.Equals(to.superlativeVote)) { partialMatch = false; }
                            else if (partialMatch && !from.preferredRole.Equals(to.preferredRole)) { partialMatch = false; }
                            else if (partialMatch && !from.aiControlled.Equals(to.aiControlled)) { partialMatch = false; }
                            else if (partialMatch && !from.wantsRematch.Equals(to.wantsRematch)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0: // No tag
                            int fromPlayerIndex = (int)from.playerIndex;
                            int toPlayerIndex = (int)to.playerIndex;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPlayerIndex, &toPlayerIndex, force);

                            if (!force && from.ready == to.ready)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.ready);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            if (!force && from.partyLeader == to.partyLeader)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.partyLeader);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            int fromType = (int)from.type;
                            int toType = (int)to.type;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromType, &toType, force);

                            int fromEntitySkin = (int)from.entitySkin;
                            int toEntitySkin = (int)to.entitySkin;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromEntitySkin, &toEntitySkin, force);

                            int fromTeam = (int)from.team;
                            int toTeam = (int)to.team;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeam, &toTeam, force);

                            int fromsuperlativeVote = from.superlativeVote;
                            int tosuperlativeVote = to.superlativeVote;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromsuperlativeVote, &tosuperlativeVote, force);

                            int fromPreferredRole = (int)from.preferredRole;
                            int toPreferredRole = (int)to.preferredRole;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPreferredRole, &toPreferredRole, force);

                            if (!force && from.aiControlled == to.aiControlled)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.aiControlled);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }

                            if (!force && from.wantsRematch == to.wantsRematch)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.wantsRematch);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }
                            break;
                    }
                }

                // Full-only player group; teamComms is cast from its enum to int for the wire and
                // back to Team.Color by the reader.
                if (full)
                {
                    bool skip2 = true;
                    bool exitPartialMatch2 = false;
                    partialMatch = false;

                    if (!force)
                    {
                        // Check if object is dirty first.
                        partialMatch = true;

                        switch (tag)
                        {
                            case 0: // Full tag
                                if (partialMatch && !from.lastInputCommandBufferSimTick.Equals(to.lastInputCommandBufferSimTick)) { partialMatch = false; }
                                else if (partialMatch && !from.lastInputCommandServerTime.Equals(to.lastInputCommandServerTime)) { partialMatch = false; }
                                else if (partialMatch && !from.lastActiveInputCommandServerTime.Equals(to.lastActiveInputCommandServerTime)) { partialMatch = false; }
                                else if (partialMatch && !from.inputCommandBufferCount.Equals(to.inputCommandBufferCount)) { partialMatch = false; }
                                else if (partialMatch && !from.teamComms.Equals(to.teamComms)) { partialMatch = false; }
                                else if (partialMatch && !from.inParty.Equals(to.inParty)) { partialMatch = false; }
                                else if (partialMatch && !from.lastEmoteTime.Equals(to.lastEmoteTime)) { partialMatch = false; }
                                else
                                {
                                }
                                break;
                        }
                    }
                    else
                    {
                        partialMatch = false;
                    }

                    if (partialMatch && !force)
                    {
                        stream.SerializeBool(ref skip2);
                    }
                    else
                    {
                        stream.SerializeBool(ref exitPartialMatch2);
                        stream.SerializeBool(ref force);

                        switch (tag)
                        {
                            case 0: // Full tag
                                int fromLastInputCommandBufferSimTick = (int)from.lastInputCommandBufferSimTick;
                                int toLastInputCommandBufferSimTick = (int)to.lastInputCommandBufferSimTick;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastInputCommandBufferSimTick, &toLastInputCommandBufferSimTick, force);

                                float fromLastInputCommandServerTime = from.lastInputCommandServerTime;
                                float toLastInputCommandServerTime = to.lastInputCommandServerTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastInputCommandServerTime, (int*)&toLastInputCommandServerTime, force);


                                float fromLastActiveInputCommandServerTime = from.lastActiveInputCommandServerTime;
                                float toLastActiveInputCommandServerTime = to.lastActiveInputCommandServerTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastActiveInputCommandServerTime, (int*)&toLastActiveInputCommandServerTime, force);


                                int fromInputCommandBufferCount = from.inputCommandBufferCount;
                                int toInputCommandBufferCount = to.inputCommandBufferCount;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInputCommandBufferCount, &toInputCommandBufferCount, force);


                                int fromTeamComms = (int)from.teamComms;
                                int toTeamComms = (int)to.teamComms;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeamComms, &toTeamComms, force);

                                if (!force && from.inParty == to.inParty)
                                {
                                    stream.SerializeByte(ref match, 1);
                                }
                                else
                                {
                                    byte tos = Convert.ToByte(to.inParty);

                                    stream.SerializeByte(ref noMatch, 1);
                                    stream.SerializeByte(ref tos, 8);
                                }


                                float fromLastEmoteTime = from.lastEmoteTime;
                                float toLastEmoteTime = to.lastEmoteTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastEmoteTime, (int*)&toLastEmoteTime, force);
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes a gate: entity id and upgrade count in tag 0, and the two timers timeBlessed
            /// and timeHeld in the full group. The caller codes the upgrades afterwards.
            /// </summary>
            public unsafe void DeltaCompressTransformGate(BitStreamWriter stream, TransformGate from, ref TransformGate to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            if (partialMatch && !from.entityID.Equals(to.entityID)) { partialMatch = false; }
                            else if (partialMatch && !from.upgradeCount.Equals(to.upgradeCount)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0: // No tag
                            int fromId = (int)from.entityID;
                            int toId = (int)to.entityID;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromId, &toId, force);

                            int fromupgradeCount = from.upgradeCount;
                            int toUpgradeCount = to.upgradeCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromupgradeCount, &toUpgradeCount, force);
                            break;
                    }
                }

                // Full gate group with its own header, sent only when full is set on both ends.
                if (full)
                {
                    bool skip2 = true;
                    bool exitPartialMatch2 = false;
                    partialMatch = false;

                    if (!force)
                    {
                        // Check if object is dirty first.
                        partialMatch = true;

                        switch (tag)
                        {
                            case 0: // Full tag
                                if (partialMatch && !from.timeBlessed.Equals(to.timeBlessed)) { partialMatch = false; }
                                else if (partialMatch && !from.timeHeld.Equals(to.timeHeld)) { partialMatch = false; }
                                else
                                {
                                }
                                break;
                        }
                    }
                    else
                    {
                        partialMatch = false;
                    }

                    if (partialMatch && !force)
                    {
                        stream.SerializeBool(ref skip2);
                    }
                    else
                    {
                        stream.SerializeBool(ref exitPartialMatch2);
                        stream.SerializeBool(ref force);

                        switch (tag)
                        {
                            case 0: // Full tag
                                float fromTimeBlessed = from.timeBlessed;
                                float toTimeBlessed = to.timeBlessed;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeBlessed, (int*)&toTimeBlessed, force);


                                float fromTimeHeld = from.timeHeld;
                                float toTimeHeld = to.timeHeld;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeHeld, (int*)&toTimeHeld, force);
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes an upgrade: availability flag and type. There is no full part, and the
            /// reader's full branch is empty too, so full adds no bits.
            /// </summary>
            public unsafe void DeltaCompressUpgrade(BitStreamWriter stream, Upgrade from, ref Upgrade to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            if (partialMatch && !from.available.Equals(to.available)) { partialMatch = false; }
                            else if (partialMatch && !from.type.Equals(to.type)) { partialMatch = false; }
                            else
                            {
                            }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0:
                            // The availability flag uses the bool layout; the type is a plain
                            // 32-bit field.
                            if (!force && from.available == to.available)
                            {
                                stream.SerializeByte(ref match, 1);
                            }
                            else
                            {
                                byte tos = Convert.ToByte(to.available);

                                stream.SerializeByte(ref noMatch, 1);
                                stream.SerializeByte(ref tos, 8);
                            }
                            
                            int fromtype = (int)from.type;
                            int toType = (int)to.type;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromtype, &toType, force);
                            break;
                    }
                }
            }

            /// <summary>
            /// Writes one animation slot: state and animator type as plain 32-bit fields, current
            /// time quantized. Neither side has a full part here.
            /// </summary>
            public unsafe void DeltaCompressData(BitStreamWriter stream, GameLogic.Animation.Data from, ref GameLogic.Animation.Data to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0: // No tag
                            if (partialMatch && !from.animationState.Equals(to.animationState)) { partialMatch = false; }
                            else if (partialMatch && !from.animatorType.Equals(to.animatorType)) { partialMatch = false; }
                            else if (partialMatch && !from.animationCurrentTime.Equals(to.animationCurrentTime)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0: // No tag
                            int fromAnimationState = from.animationState;
                            int toAnimationState = to.animationState;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAnimationState, &toAnimationState, force);

                            int fromAnimatorType = (int)from.animatorType;
                            int toAnimatorType = (int)to.animatorType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAnimatorType, &toAnimatorType, force);

                            float fromCurrentTime = from.animationCurrentTime;
                            float toCurrentTime = to.animationCurrentTime;

                            // Animation time is quantized to 1/512 when not forced. For example
                            // 0.3 becomes 153.6 + 0.5 = 154.1, truncated to 154, which stands for
                            // 0.30078125.
                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromCurrentTime, (int*)&toCurrentTime, force);
                            break;
                    }
                }
            }
            
            /// <summary>
            /// Match state writes no bits in either direction, and the forced rebase has no effect
            /// on the stream; its glances are handled in the generic walk.
            /// </summary>
            public void DeltaCompressMatchState(BitStreamWriter stream, GameState.MatchState from, ref GameState.MatchState to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                if (full)
                {
                }
            }

            /// <summary>
            /// Writes the end-game state in one group: win condition, team, winning entity id, hex
            /// center and endGameSnapshot. The full part is empty in both directions.
            /// </summary>
            public unsafe void DeltaCompressEndGameState(BitStreamWriter stream, GameState.EndGameState from,
                ref GameState.EndGameState to, bool force, bool full, int tag = 0)
            {
                if (force)
                {
                    from = to;
                }

                bool partialMatch = false;

                if (!force)
                {
                    // Check if object is dirty first.
                    partialMatch = true;

                    switch (tag)
                    {
                        case 0:
                            if (partialMatch && !from.winCondition.Equals(to.winCondition)) { partialMatch = false; }
                            else if (partialMatch && !from.team.Equals(to.team)) { partialMatch = false; }
                            else if (partialMatch && !from.winningEntityId.Equals(to.winningEntityId)) { partialMatch = false; }
                            else if (partialMatch && !from.hexCenter.Equals(to.hexCenter)) { partialMatch = false; }
                            else if (partialMatch && !from.endGameSnapshot.Equals(to.endGameSnapshot)) { partialMatch = false; }
                            break;
                    }
                }
                else
                {
                    partialMatch = false;
                }

                bool skip = true;
                bool exitPartialMatch = false;

                if (partialMatch && !force)
                {
                    stream.SerializeBool(ref skip);
                }
                else
                {
                    stream.SerializeBool(ref exitPartialMatch);
                    stream.SerializeBool(ref force);

                    switch (tag)
                    {
                        case 0:
                            int fromWinCondition = (int)from.winCondition;
                            int toWinCondition = (int)to.winCondition;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromWinCondition, &toWinCondition, force);

                            int fromTeam = (int)from.team;
                            int toTeam = (int)to.team;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeam, &toTeam, force);

                            int fromWinningEntityId = (int)from.winningEntityId;
                            int toWinningEntityId = (int)to.winningEntityId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromWinningEntityId, &toWinningEntityId, force);

                            Math.Vector2 fromHexCenter = from.hexCenter;
                            Math.Vector2 toHexCenter = to.hexCenter;

                            // hexCenter goes as two bit-exact floats, x then y.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromHexCenter.x, (int*)&toHexCenter.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromHexCenter.y, (int*)&toHexCenter.y, force);


                            int fromEndGameSnapshot = (int)from.endGameSnapshot;
                            int toEndGameSnapshot = (int)to.endGameSnapshot;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromEndGameSnapshot, &toEndGameSnapshot, force);

                            break;
                    }
                }
                
                if (full)
                {
                }
            }
        }

        partial class DeltaUncompressor : IDeltaCompressor<BitStreamReader>
        {
            /// <summary>
            /// Inverse of QuantizeFloat: subtract the 131072 bias and divide by 512. Example: code
            /// 131712 gives 640, then 1.25; code 130561 gives -511, then -0.998046875.
            /// </summary>
            float UnQuantizeFloat(int value)
            {
                const int Size = 1 << 17; // 18 bits.

                value -= Size;

                float result = ((float)value) / 512f;

                return result;
            }

            /// <summary>
            /// Reads what the writer's DeltaCompressString wrote: a 1-bit flag, then on a change a
            /// 32-bit byte length and the UTF-8 bytes. An unforced match returns the base string.
            /// Length 0 returns null, so an empty string sent by the writer becomes null here.
            /// </summary>
            public string DeltaCompressString(BitStreamReader stream, string fromString, string toString, bool force)
            {
                byte type = new byte();
                
                stream.SerializeByte(ref type, 1);
                
                // With force set the flag's value is ignored and a length is read. A forcing
                // writer always writes the 0 flag and a length, so the two agree.
                if (type == DeltaCompressorMatch && !force)
                {
                    return fromString;
                }
                
                int len = 0;
                stream.SerializeInt(ref len, 32);
                // Length 0 stands for both null and an empty string; no byte array is read.
                if (len == 0)
                {
                    return null;
                }

                // Lengths are capped at int.MaxValue / 8, which is 268435455 bytes, so len * 8
                // still fits in an int bit count. Negative or larger lengths throw FormatException
                // and stop the decode.
                if (len < 0 || len > int.MaxValue / 8)
                {
                    throw new FormatException("String length out of range: " + len);
                }
                
                // A buffer of exactly len bytes is filled from len * 8 bits and decoded as UTF-8.
                byte[] bytes = new byte[len];
                stream.SerializeByteArray(bytes, len * 8);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }

            /// <summary>
            /// Reading side of the writer's DeltaEncodeField. A 1 flag means a b-bit biased
            /// difference follows, which is unbiased and added to the base; a 0 flag means a full
            /// 32-bit value follows and replaces it. The result is stored through toField.
            /// </summary>
            private unsafe void DeltaEncodeField(BitStreamReader stream, int bits, int fromField, int* toField)
            {
                byte type = new byte();
                
                stream.SerializeByte(ref type, 1);
                
                if (type == DeltaCompressorMatch)
                {
                    byte ordinal = new byte();
                    
                    stream.SerializeByte(ref ordinal, bits);
                    
                    // Example with b = 8: ordinal 131 minus 128 gives 3, so a base of 100 becomes
                    // 103. The ordinal is held in a byte, so only up to 8 bits come through
                    // intact.
                    int offset = ordinal - (1 << bits) / 2;
                    *toField = fromField + offset;
                }
                else
                {
                    int value = 0;
                    
                    stream.SerializeInt(ref value, 32);
                    
                    *toField = value;
                }
            }

            /// <summary>
            /// Flag bytes that every bool and byte field is compared against; match holds 1, the
            /// value the writer sends for an unchanged field.
            /// </summary>
            byte match = DeltaCompressorMatch;
            byte noMatch = DeltaCompressorNoMatch;
            /// <summary>
            /// Reads an actor as the writer's DeltaCompressActor wrote it. A 1 header bit copies
            /// the five tag-0 fields from the base. A 0 bit is followed by the force bit and five
            /// field decodes, each stored back into the target. In full snapshots a second header
            /// and the processing sim tick follow the same way.
            /// </summary>
            public unsafe void DeltaCompressActor(BitStreamReader stream, Actor from, ref Actor to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                // The force argument is discarded; only the force bit the writer put in the stream
                // counts, and it is read just below.
                force = false;

                stream.SerializeBool(ref isMatch);

                // The force bit exists only when the header says the group was sent, mirroring the
                // writer, which writes it only in its send branch.
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                // An unchanged group is rebuilt from the base, so every field of the group in the
                // target is set, not just the ones that changed.
                if (isMatch)
                {
                    switch (tag)
                    {
                        case 0: // No tag
                            to.actorIndex = from.actorIndex;
                            to.actorNr = from.actorNr;
                            to.simTick = from.simTick;
                            to.serverSimTick = from.serverSimTick;
                            to.ping = from.ping;
                            break;
                    }
                }
                else
                {
                    // Each field is decoded into a local seeded from the target and then stored
                    // back, because the field call works on pointers to locals.
                    switch (tag)
                    {
                        case 0: // No tag
                            int fromActorIndex = from.actorIndex;
                            int toActorIndex = to.actorIndex;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorIndex, &toActorIndex, force);
                            to.actorIndex = toActorIndex;

                            int fromActorNr = from.actorNr;
                            int toActorNr = to.actorNr;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorNr, &toActorNr, force);
                            to.actorNr = toActorNr;

                            int fromSimTick = (int)from.simTick;
                            int toSimTick = (int)to.simTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSimTick, &toSimTick, force);
                            // Tick fields are uint on the object and int on the wire; the cast
                            // back keeps the same 32 bits.
                            to.simTick = (uint)toSimTick;

                            int fromserverSimTick = (int)from.serverSimTick;
                            int toServerSimTick = (int)to.serverSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromserverSimTick, &toServerSimTick, force);
                            to.serverSimTick = (uint)toServerSimTick;

                            int fromPing = (int)from.ping;
                            int toPing = (int)to.ping;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPing, &toPing, force);
                            to.ping = (uint)toPing;

                            break;
                    }
                }
                
                // The full group must be read with the same full value the writer used; if the two
                // differ, every field after this point is read from the wrong bits.
                if (full)
                {
                    isMatch = false;
                    force = false;

                    stream.SerializeBool(ref isMatch);

                    if (!isMatch)
                    {
                        stream.SerializeBool(ref force);
                    }

                    if (isMatch)
                    {
                        switch (tag)
                        {
                            case 0: // Full tag
                                to.processingSimTick = from.processingSimTick;
                                break;
                        }
                    }
                    else
                    {
                        switch (tag)
                        {
                            case 0: // Full tag
                                int fromProcessingSimTick = (int)from.processingSimTick;
                                int toProcessingSimTick = (int)to.processingSimTick;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromProcessingSimTick, &toProcessingSimTick, force);
                                to.processingSimTick = (uint)toProcessingSimTick;

                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads one entity group for the given tag, mirroring the writer's DeltaCompressEntity
            /// bit for bit: header and force bit, a copy from the base or field decodes into the
            /// target, then the full part when full is set. The tag must match the one the writing
            /// side chose, which holds because both run the same branch tests in
            /// DeltaCompressEntity&lt;T, U&gt;.
            /// </summary>
            public unsafe void DeltaCompressEntity(BitStreamReader stream, Entity from, ref Entity to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    // A matched group copies exactly the fields the writer's Equals check covered
                    // for that tag; fields outside the group are untouched.
                    switch(tag)
                    {
                        case 0:
                            // A skipped tag-0 group copies id, actor number and type from the
                            // base; for an added entity that base is the default entity.
                            to.id = from.id;
                            to.actorNr = from.actorNr;
                            to.inputID = from.inputID;
                            to.tag = from.tag;
                            to.entityType = from.entityType;
                            to.interactionLayer = from.interactionLayer;
                            to.teamColor = from.teamColor;
                            to.entityFlag = from.entityFlag;
                            to.mass = from.mass;
                            to._colliderOffset = from._colliderOffset;
                            to.tweenBreak = from.tweenBreak;
                            to.entityReferenceCount = from.entityReferenceCount;
                            to.facingRight = from.facingRight;
                            to.glanceType = from.glanceType;
                            to.colliderVolumeType = from.colliderVolumeType;
                            to.dim = from.dim;
                            to.radius = from.radius;
                            break;

                        case 1:
                            to.didJump = from.didJump;
                            to.attackTime = from.attackTime;
                            to.timeOfAttackStart = from.timeOfAttackStart;
                            to.timeOfAttackEnd = from.timeOfAttackEnd;
                            to.timeOfAttackCooldownFinish = from.timeOfAttackCooldownFinish;
                            to.invincibilityTime = from.invincibilityTime;
                            to.respawnTime = from.respawnTime;
                            to.mainAttackType = from.mainAttackType;
                            to.attackType = from.attackType;
                            break;

                        case 2:
                            to.pos = from.pos;
                            to.dP = from.dP;
                            to.ddP = from.ddP;
                            to.rotationInRadians = from.rotationInRadians;
                            to.localPos = from.localPos;
                            to.timeSinceLastFlap = from.timeSinceLastFlap;
                            to.flapFrames = from.flapFrames;
                            to.dashTime = from.dashTime;
                            to.glanceTime = from.glanceTime;
                            to.jumpNormal = from.jumpNormal;
                            to.jumpSimTick = from.jumpSimTick;
                            to.lastGroundedSimTick = from.lastGroundedSimTick;
                            to.attackSimTick = from.attackSimTick;
                            to.jumpReleased = from.jumpReleased;
                            to.inJumpCutoff = from.inJumpCutoff;
                            to.simTickSpawned = from.simTickSpawned;
                            to.flapForce = from.flapForce;
                            to.attackStartedFacingRight = from.attackStartedFacingRight;
                            to.berryDepositInteractionType = from.berryDepositInteractionType;
                            break;

                        case 3:
                            to.pos = from.pos;
                            to.dP = from.dP;
                            to.rotationInRadians = from.rotationInRadians;
                            break;

                        case 4:
                            to.pos = from.pos;
                            to.dP = from.dP;
                            to.ddP = from.ddP;
                            to.rotationInRadians = from.rotationInRadians;
                            to.localPos = from.localPos;
                            break;
                    }
                }
                else
                {
                    switch (tag)
                    {
                        // Each decode seeds its local from the target's current value and passes
                        // the base value alongside.
                        case 0:
                            int fromId = (int)from.id;
                            int toId = (int)to.id;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromId, &toId, force);
                            to.id = (uint) toId;

                            int fromActorNr = (int)from.actorNr;
                            int toActorNr = (int)to.actorNr;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorNr, &toActorNr, force);
                            to.actorNr = toActorNr;

                            int fromInputId = (int)from.inputID;
                            int toInputId = (int)to.inputID;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInputId, &toInputId, force);
                            to.inputID = toInputId;

                            byte fromTag = from.tag;
                            byte tagFlag = new byte();
                            byte noMatchh = new byte();

                            // The tag byte uses the bool-style layout: a 1-bit flag compared
                            // against match, then, on a difference or under force, the raw 8-bit
                            // value.
                            stream.SerializeByte(ref tagFlag, 1);

                            if (match == tagFlag)
                            {
                                to.tag = fromTag;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatchh, 8);
                                to.tag = noMatchh;
                            }

                            int fromType = (int)from.entityType;
                            int toType = (int)to.entityType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromType, &toType, force);
                            to.entityType = (Entity.EntityType) toType;

                            int fromInteractionLayer = (int)from.interactionLayer;
                            int toInteractionLayer = (int)to.interactionLayer;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInteractionLayer, &toInteractionLayer, force);
                            to.interactionLayer = (Entity.InteractionLayer) toInteractionLayer;

                            int fromTeamColor = (int)from.teamColor;
                            int toTeamColor = (int)to.teamColor;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeamColor, &toTeamColor, force);
                            to.teamColor = (Team.Color) toTeamColor;

                            int fromFlags = (int)from.entityFlag;
                            int toFlags = (int)to.entityFlag;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromFlags, &toFlags, force);
                            to.entityFlag = (Entity.EntityFlag) toFlags;

                            float fromMass = from.mass;
                            float toMass = to.mass;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromMass, (int*)&toMass, force);
                            // The float is decoded through its int bit pattern and stored as a
                            // float again, bit-exact.
                            to.mass = toMass;


                            Math.Vector2 fromColliderOffset = from._colliderOffset;
                            Math.Vector2 toColliderOffset = to._colliderOffset;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromColliderOffset.x, (int*) &toColliderOffset.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromColliderOffset.y, (int*) &toColliderOffset.y, force);
                            to._colliderOffset = toColliderOffset;



                            int fromTweenBreak = from.tweenBreak;
                            int toTweenBreak = to.tweenBreak;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTweenBreak, &toTweenBreak, force);
                            to.tweenBreak = toTweenBreak;

                            int fromEntityReferenceCount = from.entityReferenceCount;
                            int toEntityReferenceCount = to.entityReferenceCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromEntityReferenceCount, &toEntityReferenceCount, force);
                            // This count drives the reference id loop in DeltaCompressEntity<T,
                            // U>, which runs right after the tag groups, so it must be in place
                            // before that loop.
                            to.entityReferenceCount = toEntityReferenceCount;



                            bool fromFacinRight = from.facingRight;
                            byte facingRightFlag = new byte();
                            byte noMatch2 = new byte();

                            stream.SerializeByte(ref facingRightFlag, 1);

                            if (match == facingRightFlag)
                            {
                                to.facingRight = fromFacinRight;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch2, 8);
                                // Convert.ToBoolean maps any nonzero byte to true; the writer
                                // sends 0 or 1.
                                to.facingRight = Convert.ToBoolean(noMatch2);
                            }

                            int fromGlanceType = (int)from.glanceType;
                            int toGlanceType = (int)to.glanceType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGlanceType, &toGlanceType, force);
                            to.glanceType = (Entity.GlanceType) toGlanceType;



                            int fromColliderVolumeType = (int)from.colliderVolumeType;
                            int toColliderVolumeType = (int)to.colliderVolumeType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromColliderVolumeType, &toColliderVolumeType, force);
                            to.colliderVolumeType = (Entity.ColliderVolumeType) toColliderVolumeType;

                            Math.Vector2 fromDim = from.dim;
                            Math.Vector2 toDim = to.dim;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromDim.x, (int*) &toDim.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromDim.y, (int*) &toDim.y, force);
                            to.dim = toDim;

                            float fromRadius = from.radius;
                            float toRadius = to.radius;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromRadius, (int*)&toRadius, force);
                            to.radius = toRadius;
                            break;

                        // Tag 1 decode in writer order: didJump first, then six float times, then
                        // two attack types cast back to Attack.Type.
                        case 1:
                            bool fromDidJump = from.didJump;
                            byte didJumpFlag = new byte();
                            byte noMatch3 = new byte();

                            stream.SerializeByte(ref didJumpFlag, 1);

                            if (match == didJumpFlag)
                            {
                                to.didJump = fromDidJump;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch3, 8);
                                to.didJump = Convert.ToBoolean(noMatch3);
                            }
                            
                            
                            float fromAttackTime = from.attackTime;
                            float toAttackTime = to.attackTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromAttackTime, (int*) &toAttackTime, force);
                            to.attackTime = toAttackTime;
                            
                            
                            float fromTimeOfAttackStart = from.timeOfAttackStart;
                            float toTimeOfAttackStart = to.timeOfAttackStart;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromTimeOfAttackStart, (int*) &toTimeOfAttackStart, force);
                            to.timeOfAttackStart = toTimeOfAttackStart;
                            
                            
                            float fromTimeOfAttackEnd = from.timeOfAttackEnd;
                            float toTimeOfAttackEnd = to.timeOfAttackEnd;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromTimeOfAttackEnd, (int*) &toTimeOfAttackEnd, force);
                            to.timeOfAttackEnd = toTimeOfAttackEnd;
                            
                            
                            float fromTimeOfAttackCooldownFinish = from.timeOfAttackCooldownFinish;
                            float toTimeOfAttackCooldownFinish = to.timeOfAttackCooldownFinish;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromTimeOfAttackCooldownFinish, (int*) &toTimeOfAttackCooldownFinish, force);
                            to.timeOfAttackCooldownFinish = toTimeOfAttackCooldownFinish;
                            
                            
                            float fromInvincibilityTime = from.invincibilityTime;
                            float toInvincibilityTime = to.invincibilityTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromInvincibilityTime, (int*) &toInvincibilityTime, force);
                            to.invincibilityTime = toInvincibilityTime;
                            
                            
                            float fromRespawnTime = from.respawnTime;
                            float toRespawnTime = to.respawnTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromRespawnTime, (int*) &toRespawnTime, force);
                            to.respawnTime = toRespawnTime;


                            int fromMainAttackType = (int)from.mainAttackType;
                            int toMainAttackType = (int)to.mainAttackType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromMainAttackType, &toMainAttackType, force);
                            to.mainAttackType = (Attack.Type) toMainAttackType;


                            int fromAttackType = (int)from.attackType;
                            int toAttackType = (int)to.attackType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAttackType, &toAttackType, force);
                            to.attackType = (Attack.Type) toAttackType;
                            break;

                        // Tag 2 decode: each vector is decoded component by component into a local
                        // vector, then stored as a whole.
                        case 2:
                            Math.Vector2 fromPos = from.pos;
                            Math.Vector2 toPos = to.pos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromPos.x, (int*)&toPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromPos.y, (int*)&toPos.y, force);
                            to.pos = toPos;
                            

                            Math.Vector2 fromdP = from.dP;
                            Math.Vector2 todP = to.dP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromdP.x, (int*)&todP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromdP.y, (int*)&todP.y, force);
                            to.dP = todP;
                            

                            Math.Vector2 fromddP = from.ddP;
                            Math.Vector2 toddP = to.ddP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromddP.x, (int*)&toddP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromddP.y, (int*)&toddP.y, force);
                            to.ddP = toddP;


                            float fromRotationInRadians = from.rotationInRadians;
                            float toRotationInRadians = to.rotationInRadians;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromRotationInRadians, (int*)&toRotationInRadians, force);
                            to.rotationInRadians = toRotationInRadians;


                            Math.Vector2 fromLocalPos = from.localPos;
                            Math.Vector2 toLocalPos = to.localPos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromLocalPos.x, (int*) &toLocalPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromLocalPos.y, (int*) &toLocalPos.y, force);
                            to.localPos = toLocalPos;


                            float fromTimeSinceLastFlap = from.timeSinceLastFlap;
                            float toTimeSinceLastFlap = to.timeSinceLastFlap;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeSinceLastFlap, (int*)&toTimeSinceLastFlap, force);
                            to.timeSinceLastFlap = toTimeSinceLastFlap;


                            int fromFlapFrames = from.flapFrames;
                            int toFlapFrames = to.flapFrames;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromFlapFrames, &toFlapFrames, force);
                            to.flapFrames = toFlapFrames;


                            float fromDashTime = from.dashTime;
                            float toDashTime = to.dashTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromDashTime, (int*)&toDashTime, force);
                            to.dashTime = toDashTime;


                            float fromGlanceTime = from.glanceTime;
                            float toGlanceTime = to.glanceTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromGlanceTime, (int*)&toGlanceTime, force);
                            to.glanceTime = toGlanceTime;


                            Math.Vector2 fromJumpNormal = from.jumpNormal;
                            Math.Vector2 toJumpNormal = to.jumpNormal;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromJumpNormal.x, (int*) &toJumpNormal.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromJumpNormal.y, (int*) &toJumpNormal.y, force);
                            to.jumpNormal = toJumpNormal;


                            int fromJumpSimTick = (int)from.jumpSimTick;
                            int toJumpSimTick = (int)to.jumpSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromJumpSimTick, &toJumpSimTick, force);
                            // uint ticks come back through an int local; the cast restores the
                            // same bits.
                            to.jumpSimTick = (uint)toJumpSimTick;
                            
                            
                            int fromLastGroundedSimTick = (int)from.lastGroundedSimTick;
                            int toLastGroundedSimTick = (int)to.lastGroundedSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastGroundedSimTick, &toLastGroundedSimTick, force);
                            to.lastGroundedSimTick = (uint)toLastGroundedSimTick;


                            int fromAttackSimTick = (int)from.attackSimTick;
                            int toAttackSimTick = (int)to.attackSimTick;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAttackSimTick, &toAttackSimTick, force);
                            to.attackSimTick = (uint)toAttackSimTick;


                            bool fromJumpReleased = from.jumpReleased;
                            byte jumpReleasedFlag = new byte();
                            byte noMatch4 = new byte();

                            stream.SerializeByte(ref jumpReleasedFlag, 1);

                            if (match == jumpReleasedFlag)
                            {
                                to.jumpReleased = fromJumpReleased;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch4, 8);
                                to.jumpReleased = Convert.ToBoolean(noMatch4);
                            }

                            bool fromInJumpCutoff = from.inJumpCutoff;
                            byte inJumpCutoffFlag = new byte();
                            byte noMatch5 = new byte();

                            stream.SerializeByte(ref inJumpCutoffFlag, 1);

                            if (match == inJumpCutoffFlag)
                            {
                                to.inJumpCutoff = fromInJumpCutoff;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch5, 8);
                                to.inJumpCutoff = Convert.ToBoolean(noMatch5);
                            }
                            
                            int fromSimTickSpawned = (int)from.simTickSpawned;
                            int toSimTickSpawned = (int)to.simTickSpawned;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSimTickSpawned, &toSimTickSpawned, force);
                            to.simTickSpawned = (uint)toSimTickSpawned;


                            float fromFlapForce = from.flapForce;
                            float tFlapForce = to.flapForce;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromFlapForce, (int*)&tFlapForce, force);
                            to.flapForce = (float)tFlapForce;


                            bool fromWasFacingRight = from.attackStartedFacingRight;
                            byte attackStartedFacingRightFlag = new byte();
                            byte noMatch6 = new byte();

                            stream.SerializeByte(ref attackStartedFacingRightFlag, 1);

                            if (match == attackStartedFacingRightFlag)
                            {
                                to.attackStartedFacingRight = fromWasFacingRight;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch6, 8);
                                to.attackStartedFacingRight = Convert.ToBoolean(noMatch6);
                            }

                            int fromBerryDepositInteractionType = (int)from.berryDepositInteractionType;
                            int toBerryDepositInteractionType = (int)to.berryDepositInteractionType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromBerryDepositInteractionType, &toBerryDepositInteractionType, force);
                            to.berryDepositInteractionType = (Entity.BerryDepositInteractionType) toBerryDepositInteractionType;
                            break;

                        // Tag 3 decode uses QuantizedFloat like the writer. The force bit read
                        // from the header is passed to every field call, because the writer's
                        // choice between 18-bit codes and raw 32-bit floats depended on it.
                        case 3:
                            Math.Vector2 fromBranchPos = from.pos;
                            Math.Vector2 toBranchPos = to.pos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchPos.x, (int*)&toBranchPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchPos.y, (int*)&toBranchPos.y, force);
                            to.pos = toBranchPos;
                            

                            Math.Vector2 fromBranchdP = from.dP;
                            Math.Vector2 toBranchdP = to.dP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchdP.x, (int*)&toBranchdP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchdP.y, (int*)&toBranchdP.y, force);
                            to.dP = toBranchdP;
                            

                            float fromBranchRotation = from.rotationInRadians;
                            float toBranchRotation = to.rotationInRadians;

                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromBranchRotation, (int*)&toBranchRotation, force);
                            to.rotationInRadians = toBranchRotation;
                            break;

                        // Tag 4 decode at full precision: position, velocity, acceleration,
                        // rotation and local position.
                        case 4:
                            Math.Vector2 fromPos2 = from.pos;
                            Math.Vector2 toPos2 = to.pos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromPos2.x, (int*)&toPos2.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromPos2.y, (int*)&toPos2.y, force);
                            to.pos = toPos2;
                            

                            Math.Vector2 fromBasicdP = from.dP;
                            Math.Vector2 toBasicdP = to.dP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBasicdP.x, (int*)&toBasicdP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBasicdP.y, (int*)&toBasicdP.y, force);
                            to.dP = toBasicdP;
                            

                            Math.Vector2 fromBasicddP = from.ddP;
                            Math.Vector2 toBasicddP = to.ddP;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBasicddP.x, (int*)&toBasicddP.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBasicddP.y, (int*)&toBasicddP.y, force);
                            to.ddP = toBasicddP;


                            float fromBasicRotation = from.rotationInRadians;
                            float toBasicRotation = to.rotationInRadians;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromBasicRotation, (int*)&toBasicRotation, force);
                            to.rotationInRadians = toBasicRotation;


                            Math.Vector2 fromBasicLocalPos = from.localPos;
                            Math.Vector2 toBasicLocalPos = to.localPos;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromBasicLocalPos.x, (int*) &toBasicLocalPos.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromBasicLocalPos.y, (int*) &toBasicLocalPos.y, force);
                            to.localPos = toBasicLocalPos;
                            
                            break;
                    }
                }
                
                // Full part for tag 0. For tags 1 to 4 the switches below have no case, so only
                // the header bits are read, as the writer wrote them.
                if (full)
                {
                    isMatch = false;
                    force = false;
                    stream.SerializeBool(ref isMatch);
                
                    if(!isMatch)
                    {
                        stream.SerializeBool(ref force);
                    }

                    if (isMatch)
                    {   
                        switch(tag)
                        {
                            case 0:
                                to.inUse = from.inUse;
                                to.gateEnteredId = from.gateEnteredId;
                                to.serverTimeCanRideSnail = from.serverTimeCanRideSnail;
                                to.serverTimeForSnailToFinishEating = from.serverTimeForSnailToFinishEating;
                                to.serverTimeToTransform = from.serverTimeToTransform;
                                to.serverTimeTillNextDust = from.serverTimeTillNextDust;
                                to.selectedUpgradeIndex = from.selectedUpgradeIndex;
                                to.interactingEntityId = from.interactingEntityId;
                                to.serverTimeToEndBerryDepositInteraction = from.serverTimeToEndBerryDepositInteraction;
                                to.warpDirection = from.warpDirection;
                                to.serverTimeToRemove = from.serverTimeToRemove;
                                to.deathPosition = from.deathPosition;
                                to.startSpawnTime = from.startSpawnTime;
                                to.triggeredNewAttack = from.triggeredNewAttack;
                                to._colliderDirty = from._colliderDirty;
                                to.berryCount = from.berryCount;
                                to.hitBoxType = from.hitBoxType;
                                break;
                        }
                    }
                    else
                    {
                        switch(tag)
                        {
                            case 0: // Full tag
                                bool fromInUse = from.inUse;
                                byte inUseFlag = new byte();
                                byte noMatch10 = new byte();

                                // inUse decoded here replaces the value ReadEntities set before
                                // calling in, for added and updated slots alike.
                                stream.SerializeByte(ref inUseFlag, 1);

                                if (match == inUseFlag)
                                {
                                    to.inUse = fromInUse;
                                }
                                else
                                {
                                    stream.SerializeByte(ref noMatch10, 8);
                                    to.inUse = Convert.ToBoolean(noMatch10);
                                }

                                int fromGateEnteredId = (int)from.gateEnteredId;
                                int toGateEnteredId = (int)to.gateEnteredId;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGateEnteredId, &toGateEnteredId, force);
                                to.gateEnteredId = (uint) toGateEnteredId;


                                float fromServerTimeCanRideSnail = from.serverTimeCanRideSnail;
                                float toServerTimeCanRideSnail = to.serverTimeCanRideSnail;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeCanRideSnail, (int*)&toServerTimeCanRideSnail, force);
                                to.serverTimeCanRideSnail = toServerTimeCanRideSnail;


                                float fromServerTimeForSnailToFinishEating = from.serverTimeForSnailToFinishEating;
                                float toServerTimeForSnailToFinishEating = to.serverTimeForSnailToFinishEating;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeForSnailToFinishEating, (int*)&toServerTimeForSnailToFinishEating, force);
                                to.serverTimeForSnailToFinishEating = toServerTimeForSnailToFinishEating;


                                float fromServerTimeToTransform = from.serverTimeToTransform;
                                float toServerTimeToTransform = to.serverTimeToTransform;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToTransform, (int*)&toServerTimeToTransform, force);
                                to.serverTimeToTransform = toServerTimeToTransform;


                                float fromServerTimeTillNextDust = from.serverTimeTillNextDust;
                                float toServerTimeTillNextDust = to.serverTimeTillNextDust;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeTillNextDust, (int*)&toServerTimeTillNextDust, force);
                                to.serverTimeTillNextDust = toServerTimeTillNextDust;


                                int fromSelectedUpgradeIndex = (int)from.selectedUpgradeIndex;
                                int toSelectedUpgradeIndex = (int)to.selectedUpgradeIndex;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSelectedUpgradeIndex, &toSelectedUpgradeIndex, force);
                                to.selectedUpgradeIndex = (uint) toSelectedUpgradeIndex;


                                int fromInteractingEntityId = (int)from.interactingEntityId;
                                int toInteractingEntityId = (int)to.interactingEntityId;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInteractingEntityId, &toInteractingEntityId, force);
                                to.interactingEntityId = (uint) toInteractingEntityId;


                                float fromServerTimeToEndBerryDepositInteraction = from.serverTimeToEndBerryDepositInteraction;
                                float toServerTimeToEndBerryDepositInteraction = to.serverTimeToEndBerryDepositInteraction;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToEndBerryDepositInteraction, (int*)&toServerTimeToEndBerryDepositInteraction, force);
                                to.serverTimeToEndBerryDepositInteraction = toServerTimeToEndBerryDepositInteraction;


                                int fromWarpDirection = (int)from.warpDirection;
                                int toWarpDirection = (int)to.warpDirection;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromWarpDirection, &toWarpDirection, force);
                                to.warpDirection = (Entity.WarpDirection) toWarpDirection;


                                float fromServerTimeToRemove = from.serverTimeToRemove;
                                float toServerTimeToRemove = to.serverTimeToRemove;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToRemove, (int*)&toServerTimeToRemove, force);
                                to.serverTimeToRemove = toServerTimeToRemove;


                                Math.Vector2 fromDeathPosition = from.deathPosition;
                                Math.Vector2 toDeathPosition = to.deathPosition;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromDeathPosition.x, (int*) &toDeathPosition.x, force);
                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromDeathPosition.y, (int*) &toDeathPosition.y, force);
                                to.deathPosition = toDeathPosition;


                                float fromStartSpawnTime = from.startSpawnTime;
                                float toStartSpawnTime = to.startSpawnTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromStartSpawnTime, (int*)&toStartSpawnTime, force);
                                to.startSpawnTime = toStartSpawnTime;


                                bool fromTriggeredNewAttack = from.triggeredNewAttack;
                                byte triggeredNewAttackFlag = new byte();
                                byte noMatch13 = new byte();

                                stream.SerializeByte(ref triggeredNewAttackFlag, 1);

                                if (match == triggeredNewAttackFlag)
                                {
                                    to.triggeredNewAttack = fromTriggeredNewAttack;
                                }
                                else
                                {
                                    stream.SerializeByte(ref noMatch13, 8);
                                    to.triggeredNewAttack = Convert.ToBoolean(noMatch13);
                                }

                                bool fromColliderDirty = from._colliderDirty;
                                byte colliderDirtyFlag = new byte();
                                byte noMatch14 = new byte();

                                stream.SerializeByte(ref colliderDirtyFlag, 1);

                                if (match == colliderDirtyFlag)
                                {
                                    to._colliderDirty = fromColliderDirty;
                                }
                                else
                                {
                                    stream.SerializeByte(ref noMatch14, 8);
                                    to._colliderDirty = Convert.ToBoolean(noMatch14);
                                }


                                int fromBerryCount = (int)from.berryCount;
                                int toBerryCount = (int)to.berryCount;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromBerryCount, &toBerryCount, force);
                                to.berryCount = toBerryCount;


                                int fromHitBoxType = (int)from.hitBoxType;
                                int toHitBoxType = (int)to.hitBoxType;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromHitBoxType, &toHitBoxType, force);
                                to.hitBoxType = (AttackSystem.HitBoxType) toHitBoxType;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the top-level state: the 16-field tag-0 group, then in full snapshots the
            /// 7-field group. Values are stored into `to`, which the generic walk consults for
            /// staticEntityCount right afterwards.
            /// </summary>
            public unsafe void DeltaCompressGameState(BitStreamReader stream, GameState from, ref GameState to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            // Copies the 16 fields the writer compared, so a skipped group still
                            // defines staticEntityCount for the entity slot range.
                            to.levelId = from.levelId;
                            to.selectedLevelId = from.selectedLevelId;
                            to.matchType = from.matchType;
                            to.gameMode = from.gameMode;
                            to.staticEntityCount = from.staticEntityCount;
                            to.dynamicEntityCount = from.dynamicEntityCount;
                            to.actorCount = from.actorCount;
                            to.playerCount = from.playerCount;
                            to.gateCount = from.gateCount;
                            to.serverTime = from.serverTime;
                            to.paused = from.paused;
                            to.startGameCountdown = from.startGameCountdown;
                            to.totalMatchCount = from.totalMatchCount;
                            to.levelBreak = from.levelBreak;
                            to.inMatch = from.inMatch;
                            to.audioEnabled = from.audioEnabled;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0:
                            int fromLevelId = from.levelId;
                            int toLevelId = to.levelId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLevelId, &toLevelId, force);
                            to.levelId = toLevelId;


                            int fromSelectedLevelId = from.selectedLevelId;
                            int toSelectedLevelId = to.selectedLevelId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromSelectedLevelId, &toSelectedLevelId, force);
                            to.selectedLevelId = toSelectedLevelId;


                            int fromMatchType = (int)from.matchType;
                            int toMatchType = (int)to.matchType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromMatchType, &toMatchType, force);
                            to.matchType = (MatchType) toMatchType;


                            int fromGameMode = (int)from.gameMode;
                            int toGameMode = (int)to.gameMode;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGameMode, &toGameMode, force);
                            to.gameMode = (GameState.GameMode) toGameMode;


                            int fromStaticEntityCount = from.staticEntityCount;
                            int toStaticEntityCount = to.staticEntityCount;

                            // staticEntityCount decoded here is read by the generic walk as soon
                            // as this call returns, to choose the first entity slot.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromStaticEntityCount, &toStaticEntityCount, force);
                            to.staticEntityCount = toStaticEntityCount;


                            int fromDynamicEntityCount = from.dynamicEntityCount;
                            int toDynamicEntityCount = to.dynamicEntityCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromDynamicEntityCount, &toDynamicEntityCount, force);
                            to.dynamicEntityCount = toDynamicEntityCount;


                            int fromActorCount = from.actorCount;
                            int toActorCount = to.actorCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromActorCount, &toActorCount, force);
                            to.actorCount = toActorCount;


                            int fromPlayerCount = from.playerCount;
                            int toPlayerCount = to.playerCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPlayerCount, &toPlayerCount, force);
                            to.playerCount = toPlayerCount;


                            int fromGateCount = (int)from.gateCount;
                            int toGateCount = (int)to.gateCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromGateCount, &toGateCount, force);
                            to.gateCount = (int) toGateCount;


                            float fromServerTime = from.serverTime;
                            float toServerTime = to.serverTime;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTime, (int*)&toServerTime, force);
                            to.serverTime = toServerTime;


                            // The paused flag: a match keeps the base value; otherwise 8 bits
                            // follow and any nonzero value means true.
                            bool fromPaused = from.paused;
                            byte pausedFlag = new byte();
                            byte noMatch7 = new byte();

                            stream.SerializeByte(ref pausedFlag, 1);

                            if (match == pausedFlag)
                            {
                                to.paused = fromPaused;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch7, 8);
                                to.paused = Convert.ToBoolean(noMatch7);
                            }

                            int fromStartGameCountdown = from.startGameCountdown;
                            int toStartGameCountdown = to.startGameCountdown;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromStartGameCountdown, &toStartGameCountdown, force);
                            to.startGameCountdown = toStartGameCountdown;


                            int fromTotalMatchCount = from.totalMatchCount;
                            int toTotalMatchCount = to.totalMatchCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTotalMatchCount, &toTotalMatchCount, force);
                            to.totalMatchCount = toTotalMatchCount;


                            int fromLevelBreak = from.levelBreak;
                            int toLevelBreak = to.levelBreak;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLevelBreak, &toLevelBreak, force);
                            to.levelBreak = toLevelBreak;


                            bool fromInMatch = from.inMatch;
                            byte inMatchFlag = new byte();
                            byte noMatch = new byte();

                            stream.SerializeByte(ref inMatchFlag, 1);

                            if (match == inMatchFlag)
                            {
                                to.inMatch = fromInMatch;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch, 8);
                                to.inMatch = Convert.ToBoolean(noMatch);
                            }

                            bool fromAudioEnabled = from.audioEnabled;
                            byte audioEnabledFlag = new byte();
                            byte noMatch8 = new byte();

                            stream.SerializeByte(ref audioEnabledFlag, 1);

                            if (match == audioEnabledFlag)
                            {
                                to.audioEnabled = fromAudioEnabled;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch8, 8);
                                to.audioEnabled = Convert.ToBoolean(noMatch8);
                            }
                            break;
                    }
                }
                
                // Without full, the seven full fields of `to` are left as they were.
                if (full)
                {
                    isMatch = false;
                    force = false;
                    stream.SerializeBool(ref isMatch);

                    if(!isMatch)
                    {
                        stream.SerializeBool(ref force);
                    }
                    
                    if (isMatch)
                    {
                        switch (tag)
                        {
                            case 0: // Full tag
                                to.serverTimeToStartGame = from.serverTimeToStartGame;
                                to.serverTimeForSnailLook = from.serverTimeForSnailLook;
                                to.resetDelay = from.resetDelay;
                                to.resetDuration = from.resetDuration;
                                to.totalTime = from.totalTime;
                                to.lastPacketSize = from.lastPacketSize;
                                to.nearWinCondition = from.nearWinCondition;
                                break;
                        }
                    }
                    else
                    {
                        switch(tag)
                        {
                            case 0:
                                float fromServerTimeToStartGame = from.serverTimeToStartGame;
                                float toServerTimeToStartGame = to.serverTimeToStartGame;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeToStartGame, (int*)&toServerTimeToStartGame, force);
                                to.serverTimeToStartGame = toServerTimeToStartGame;


                                float fromServerTimeForSnailLook = from.serverTimeForSnailLook;
                                float toServerTimeForSnailLook = to.serverTimeForSnailLook;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromServerTimeForSnailLook, (int*)&toServerTimeForSnailLook, force);
                                to.serverTimeForSnailLook = toServerTimeForSnailLook;


                                float fromResetDelay = from.resetDelay;
                                float toResetDelay = to.resetDelay;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromResetDelay, (int*)&toResetDelay, force);
                                to.resetDelay = toResetDelay;


                                float fromResetDuration = from.resetDuration;
                                float toResetDuration = to.resetDuration;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromResetDuration, (int*)&toResetDuration, force);
                                to.resetDuration = toResetDuration;


                                float fromTotalTime = from.totalTime;
                                float toTotalTime = to.totalTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTotalTime, (int*)&toTotalTime, force);
                                to.totalTime = toTotalTime;


                                int fromLastPacketSize = from.lastPacketSize;
                                int toLastPacketSize = to.lastPacketSize;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastPacketSize, &toLastPacketSize, force);
                                // lastPacketSize arrives like any other 32-bit field and is stored
                                // into the target state.
                                to.lastPacketSize = toLastPacketSize;


                                bool fromNearWinCondition = from.nearWinCondition;
                                byte nearWinConditionFlag = new byte();
                                byte noMatch9 = new byte();

                                stream.SerializeByte(ref nearWinConditionFlag, 1);

                                if (match == nearWinConditionFlag)
                                {
                                    to.nearWinCondition = fromNearWinCondition;
                                }
                                else
                                {
                                    stream.SerializeByte(ref noMatch9, 8);
                                    to.nearWinCondition = Convert.ToBoolean(noMatch9);
                                }
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads a team in writer order: color, black-team flag, match points and last deposit
            /// id, then in full snapshots berry count, queen kills, snail-win flag, base position
            /// and last alert time.
            /// </summary>
            public unsafe void DeltaCompressTeam(BitStreamReader stream, Team from, ref Team to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            to.color = from.color;
                            to.blackTeam = from.blackTeam;
                            to.matchPoints = from.matchPoints;
                            to.lastBerryDepositEntityId = from.lastBerryDepositEntityId;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0:
                            int fromColor = (int)from.color;
                            int toColor = (int)to.color;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromColor, &toColor, force);
                            to.color = (Team.Color) toColor;

                            bool fromBlackTeam = from.blackTeam;
                            byte blackTeamFlag = new byte();
                            byte noMatch = new byte();

                            stream.SerializeByte(ref blackTeamFlag, 1);

                            if (match == blackTeamFlag)
                            {
                                to.blackTeam = fromBlackTeam;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch, 8);
                                to.blackTeam = Convert.ToBoolean(noMatch);
                            }

                            // matchPoints uses the bool layout but stores the raw byte, so all 8
                            // bits are kept.
                            byte fromMatchPoints = from.matchPoints;
                            byte matchPointsFlag = new byte();
                            byte noMatch2 = new byte();

                            stream.SerializeByte(ref matchPointsFlag, 1);

                            if (match == matchPointsFlag)
                            {
                                to.matchPoints = fromMatchPoints;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch2, 8);
                                to.matchPoints = noMatch2;
                            }

                            int fromlastBerryDepositId = (int)from.lastBerryDepositEntityId;
                            int tolastBerryDepositId = (int)to.lastBerryDepositEntityId;

                            // The deposit id is read through an int local and cast back to uint.
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromlastBerryDepositId, (int*)&tolastBerryDepositId, force);
                            to.lastBerryDepositEntityId = (uint)tolastBerryDepositId;
                            break;
                    }
                }
                
                if (full)
                {
                    isMatch = false;
                    force = false;
                    stream.SerializeBool(ref isMatch);
                
                    if(!isMatch)
                    {
                        stream.SerializeBool(ref force);
                    }

                    if (isMatch)
                    {   
                        switch(tag)
                        {
                            case 0:
                                to.berryCount = from.berryCount;
                                to.queenKills = from.queenKills;
                                to.snailWin = from.snailWin;
                                to.basePos = from.basePos;
                                to.lastAlertTime = from.lastAlertTime;
                                break;
                        }
                    }
                    else
                    {
                        switch(tag)
                        {
                            case 0: // Full tag
                                int fromBerryCount = from.berryCount;
                                int toBerryCount = to.berryCount;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromBerryCount, &toBerryCount, force);
                                to.berryCount = toBerryCount;


                                int fromQueenKills = from.queenKills;
                                int toQueenKills = to.queenKills;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromQueenKills, &toQueenKills, force);
                                to.queenKills = toQueenKills;


                                bool fromSnailWin = from.snailWin;
                                byte snailWinFlag = new byte();
                                byte noMatch = new byte();

                                stream.SerializeByte(ref snailWinFlag, 1);

                                if (match == snailWinFlag)
                                {
                                    to.snailWin = fromSnailWin;
                                }
                                else
                                {
                                    stream.SerializeByte(ref noMatch, 8);
                                    to.snailWin = Convert.ToBoolean(noMatch);
                                }

                                Math.Vector2 fromBaseVector = from.basePos;
                                Math.Vector2 toBaseVector = to.basePos;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromBaseVector.x, (int*) &toBaseVector.x, force);
                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromBaseVector.y, (int*) &toBaseVector.y, force);
                                to.basePos = toBaseVector;
                                

                                float fromLastAlertTime = from.lastAlertTime;
                                float toLastAlertTime = to.lastAlertTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastAlertTime, (int*)&toLastAlertTime, force);
                                to.lastAlertTime = toLastAlertTime;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads a player's ten tag-0 fields and, in full snapshots, seven more;
            /// DeltaCompressPlayer&lt;T, U&gt; reads the id, strings and input buffer afterwards.
            /// </summary>
            public unsafe void DeltaCompressPlayer(BitStreamReader stream, Player from, ref Player to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            to.playerIndex = from.playerIndex;
                            to.ready = from.ready;
                            to.partyLeader = from.partyLeader;
                            to.type = from.type;
                            to.entitySkin = from.entitySkin;
                            to.team = from.team;
                            to.superlativeVote = from.superlativeVote;
                            to.preferredRole = from.preferredRole;
                            to.aiControlled = from.aiControlled;
                            to.wantsRematch = from.wantsRematch;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0:
                            int fromPlayerIndex = (int)from.playerIndex;
                            int toPlayerIndex = (int)to.playerIndex;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromPlayerIndex, &toPlayerIndex, force);
                            to.playerIndex = toPlayerIndex;


                            bool fromReady = from.ready;
                            byte readyFlag = new byte();
                            byte noMatch = new byte();

                            stream.SerializeByte(ref readyFlag, 1);

                            if (match == readyFlag)
                            {
                                to.ready = fromReady;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch, 8);
                                to.ready = Convert.ToBoolean(noMatch);
                            }

                            bool fromPartyLeader = from.partyLeader;
                            byte partyLeaderFlag = new byte();
                            byte noMatch2 = new byte();

                            stream.SerializeByte(ref partyLeaderFlag, 1);

                            if (match == partyLeaderFlag)
                            {
                                to.partyLeader = fromPartyLeader;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch2, 8);
                                to.partyLeader = Convert.ToBoolean(noMatch2);
                            }

                            int fromType = (int) from.type;
                            int toType = (int) to.type;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromType, &toType, force);
                            to.type = (Entity.EntityType) toType;


                            int fromEntitySkin = (int) from.entitySkin;
                            int toEntitySkin = (int) to.entitySkin;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromEntitySkin, &toEntitySkin, force);
                            to.entitySkin = (Entity.EntitySkin) toEntitySkin;


                            int fromTeam = (int) from.team;
                            int toTeam = (int) to.team;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeam, &toTeam, force);
                            to.team = (Team.Color) toTeam;


                            int fromsuperlativeVote = from.superlativeVote;
                            int tosuperlativeVote = to.superlativeVote;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromsuperlativeVote, &tosuperlativeVote, force);
                            to.superlativeVote = tosuperlativeVote;


                            int frompreferredRole = (int) from.preferredRole;
                            int topreferredRole = (int) to.preferredRole;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &frompreferredRole, &topreferredRole, force);
                            // C# enum casts keep numbers outside the named members, so any 32-bit
                            // value decoded here is stored as it is.
                            to.preferredRole = (WebService.Model.PreferredRole) topreferredRole;


                            bool fromAiControlled = from.aiControlled;
                            byte aiControlledFlag = new byte();
                            byte noMatch3 = new byte();

                            stream.SerializeByte(ref aiControlledFlag, 1);

                            if (match == aiControlledFlag)
                            {
                                to.aiControlled = fromAiControlled;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch3, 8);
                                to.aiControlled = Convert.ToBoolean(noMatch3);
                            }
                            
                            bool fromWantsRematch = from.wantsRematch;
                            
                            byte wantsRematchFlag = new byte();
                            byte noMatch4 = new byte();

                            stream.SerializeByte(ref wantsRematchFlag, 1);

                            if (match == wantsRematchFlag)
                            {
                                to.wantsRematch = fromWantsRematch;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch4, 8);
                                to.wantsRematch = Convert.ToBoolean(noMatch4);
                            }
                            break;
                    }
                }
                
                // Full player group, read in writer order: three input timing values and the
                // buffer count, then teamComms, inParty and lastEmoteTime.
                if (full)
                {
                    isMatch = false;
                    force = false;
                    stream.SerializeBool(ref isMatch);
                
                    if(!isMatch)
                    {
                        stream.SerializeBool(ref force);
                    }

                    if (isMatch)
                    {   
                        switch(tag)
                        {
                            case 0:
                                to.lastInputCommandBufferSimTick = from.lastInputCommandBufferSimTick;
                                to.lastInputCommandServerTime = from.lastInputCommandServerTime;
                                to.lastActiveInputCommandServerTime = from.lastActiveInputCommandServerTime;
                                to.inputCommandBufferCount = from.inputCommandBufferCount;
                                to.teamComms = from.teamComms;
                                to.inParty = from.inParty;
                                to.lastEmoteTime = from.lastEmoteTime;
                                break;
                        }
                    }
                    else
                    {
                        switch(tag)
                        {
                            case 0: // Full tag
                                int fromLastInputCommandBufferSimTick = (int)from.lastInputCommandBufferSimTick;
                                int toLastInputCommandBufferSimTick = (int)to.lastInputCommandBufferSimTick;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromLastInputCommandBufferSimTick, &toLastInputCommandBufferSimTick, force);
                                to.lastInputCommandBufferSimTick = (uint)toLastInputCommandBufferSimTick;

                                float fromLastInputCommandServerTime = from.lastInputCommandServerTime;
                                float toLastInputCommandServerTime = to.lastInputCommandServerTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastInputCommandServerTime, (int*)&toLastInputCommandServerTime, force);
                                to.lastInputCommandServerTime = toLastInputCommandServerTime;


                                float fromLastActiveInputCommandServerTime = from.lastActiveInputCommandServerTime;
                                float toLastActiveInputCommandServerTime = to.lastActiveInputCommandServerTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastActiveInputCommandServerTime, (int*)&toLastActiveInputCommandServerTime, force);
                                to.lastActiveInputCommandServerTime = toLastActiveInputCommandServerTime;


                                int fromInputCommandBufferCount = from.inputCommandBufferCount;
                                int toInputCommandBufferCount = to.inputCommandBufferCount;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromInputCommandBufferCount, &toInputCommandBufferCount, force);
                                to.inputCommandBufferCount = toInputCommandBufferCount;


                                int fromTeamComms = (int)from.teamComms;
                                int toTeamComms = (int)to.teamComms;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeamComms, &toTeamComms, force);
                                to.teamComms = (Team.Color) toTeamComms;


                                bool fromInParty = from.inParty;
                                byte inPartyFlag = new byte();
                                byte noMatch = new byte();

                                stream.SerializeByte(ref inPartyFlag, 1);

                                if (match == inPartyFlag)
                                {
                                    to.inParty = fromInParty;
                                }
                                else
                                {
                                    stream.SerializeByte(ref noMatch, 8);
                                    to.inParty = Convert.ToBoolean(noMatch);
                                }


                                float fromLastEmoteTime = from.lastEmoteTime;
                                float toLastEmoteTime = to.lastEmoteTime;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromLastEmoteTime, (int*)&toLastEmoteTime, force);
                                to.lastEmoteTime = toLastEmoteTime;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads a gate: entity id and upgrade count, then in full snapshots timeBlessed and
            /// timeHeld.
            /// </summary>
            public unsafe void DeltaCompressTransformGate(BitStreamReader stream, TransformGate from, ref TransformGate to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            to.entityID = from.entityID;
                            to.upgradeCount = from.upgradeCount;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0: // No tag
                            int fromId = (int)from.entityID;
                            int toId = (int)to.entityID;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromId, &toId, force);
                            to.entityID = (uint) toId;

                            int fromupgradeCount = from.upgradeCount;
                            int toUpgradeCount = to.upgradeCount;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromupgradeCount, &toUpgradeCount, force);
                            to.upgradeCount = toUpgradeCount;
                            break;
                    }
                }
                
                if (full)
                {
                    isMatch = false;
                    force = false;
                    stream.SerializeBool(ref isMatch);
                
                    if(!isMatch)
                    {
                        stream.SerializeBool(ref force);
                    }

                    if (isMatch)
                    {   
                        switch(tag)
                        {
                            case 0:
                                to.timeBlessed = from.timeBlessed;
                                to.timeHeld = from.timeHeld;
                                break;
                        }
                    }
                    else
                    {
                        switch(tag)
                        {
                            case 0: // Full tag
                                float fromTimeBlessed = from.timeBlessed;
                                float toTimeBlessed = to.timeBlessed;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeBlessed, (int*)&toTimeBlessed, force);
                                to.timeBlessed = toTimeBlessed;


                                float fromTimeHeld = from.timeHeld;
                                float toTimeHeld = to.timeHeld;

                                DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*)&fromTimeHeld, (int*)&toTimeHeld, force);
                                to.timeHeld = toTimeHeld;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads an upgrade's availability flag and type; the full branch at the end is empty,
            /// as the writer has no full part.
            /// </summary>
            public unsafe void DeltaCompressUpgrade(BitStreamReader stream, Upgrade from, ref Upgrade to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            to.available = from.available;
                            to.type = from.type;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0: // No tag
                            bool fromAvailable = from.available;
                            byte availableFlag = new byte();
                            byte noMatch = new byte();

                            stream.SerializeByte(ref availableFlag, 1);

                            if (match == availableFlag)
                            {
                                to.available = fromAvailable;
                            }
                            else
                            {
                                stream.SerializeByte(ref noMatch, 8);
                                to.available = Convert.ToBoolean(noMatch);
                            }
                            
                            int fromtype = (int)from.type;
                            int toType = (int)to.type;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromtype, &toType, force);
                            to.type = (Upgrade.Type) toType;
                            break;
                    }
                }
                
                if (full)
                {
                }
            }

            /// <summary>
            /// Reads one animation slot: state, animator type and quantized current time, with no
            /// full part on either side.
            /// </summary>
            public unsafe void DeltaCompressData(BitStreamReader stream, GameLogic.Animation.Data from, ref GameLogic.Animation.Data to, bool force, bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            to.animationState = from.animationState;
                            to.animatorType = from.animatorType;
                            to.animationCurrentTime = from.animationCurrentTime;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0: // No tag
                            int fromAnimationState = from.animationState;
                            int toAnimationState = to.animationState;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAnimationState, &toAnimationState, force);
                            to.animationState = toAnimationState;

                            int fromAnimatorType = (int)from.animatorType;
                            int toAnimatorType = (int)to.animatorType;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromAnimatorType, &toAnimatorType, force);
                            to.animatorType = (GameLogic.Animation.AnimatorType) toAnimatorType;

                            float fromCurrentTime = from.animationCurrentTime;
                            float toCurrentTime = to.animationCurrentTime;

                            // The writer coded this field as QuantizedFloat, 18 bits in steps of
                            // 1/512 when not forced; the header's force bit is passed along for
                            // that reason.
                            DeltaCompress32BitField(stream, DeltaEncodingType.QuantizedFloat, 32, (int*)&fromCurrentTime, (int*)&toCurrentTime, force);
                            to.animationCurrentTime = toCurrentTime;
                            break;
                    }
                }
            }
            
            /// <summary>
            /// Match state consumes no bits, as the writer writes none; its glances are read in the
            /// generic walk.
            /// </summary>
            public void DeltaCompressMatchState(BitStreamReader stream, GameState.MatchState from, ref GameState.MatchState to, bool force, bool full, int tag = 0)
            {
                if (full)
                {
                }
            }

            /// <summary>
            /// Reads the end-game group: win condition, team, winning entity id, hex center as two
            /// floats and endGameSnapshot, each cast back to its type. The full branch is empty on
            /// both sides.
            /// </summary>
            public unsafe void DeltaCompressEndGameState(BitStreamReader stream, GameState.EndGameState from, ref GameState.EndGameState to, bool force,
                bool full, int tag = 0)
            {
                bool isMatch = false;
                force = false;
                stream.SerializeBool(ref isMatch);
                
                if(!isMatch)
                {
                    stream.SerializeBool(ref force);
                }

                if (isMatch)
                {   
                    switch(tag)
                    {
                        case 0:
                            to.winCondition = from.winCondition;
                            to.team = from.team;
                            to.winningEntityId = from.winningEntityId;
                            to.hexCenter = from.hexCenter;
                            to.endGameSnapshot = from.endGameSnapshot;
                            break;
                    }
                }
                else
                {
                    switch(tag)
                    {
                        case 0:
                            int fromWinCondition = (int) from.winCondition;
                            int toWinCondition = (int) to.winCondition;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromWinCondition, &toWinCondition, force);
                            to.winCondition = (GameState.WinCondition) toWinCondition;


                            int fromTeam = (int) from.team;
                            int toTeam = (int) to.team;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromTeam, &toTeam, force);
                            to.team = (Team.Color) toTeam;


                            int fromWinningEntityId = (int) from.winningEntityId;
                            int toWinningEntityId = (int) to.winningEntityId;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromWinningEntityId, &toWinningEntityId, force);
                            to.winningEntityId = (uint) toWinningEntityId;


                            Math.Vector2 fromhexCenter = from.hexCenter;
                            Math.Vector2 tohexCenter = to.hexCenter;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromhexCenter.x, (int*) &tohexCenter.x, force);
                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, (int*) &fromhexCenter.y, (int*) &tohexCenter.y, force);
                            to.hexCenter = tohexCenter;


                            int fromEndGameSnapshot = (int) from.endGameSnapshot;
                            int toEndGameSnapshot = (int) to.endGameSnapshot;

                            DeltaCompress32BitField(stream, DeltaEncodingType.Normal, 32, &fromEndGameSnapshot, &toEndGameSnapshot, force);
                            to.endGameSnapshot = (GameState.EndGameSnapshot) toEndGameSnapshot;

                            break;
                    }
                }
                
                if (full)
                {
                }
            }
        }
    }
}
