/*
 * Holds one actor's index, number, tick counters and ping as fields marked for the game state
 * serializer, and CopyTo duplicates that state into another Actor.
 */
namespace GameLogic
{
    [GameStateSerializerObject]
    public class Actor : Interfaces.ICopyable<Actor>
    {
        [GameStateSerializerField]
        public int actorIndex;

        [GameStateSerializerField]
        public int actorNr;

        [GameStateSerializerField]
        public uint simTick;

        [GameStateSerializerField]
        public uint serverSimTick;
        
        [GameStateSerializerField]
        public uint ping;

        /// <summary>
        /// The false argument selects the networkField overload, so this field is marked as not to
        /// be sent over the network.
        /// </summary>
        [GameStateSerializerField(false)]
        public uint processingSimTick;

        /// <summary>
        /// Copies every field, processingSimTick included; a field added to the class must also be
        /// added here or copies will lose it.
        /// </summary>
        public void CopyTo(Actor actor)
        {
            actor.actorIndex = actorIndex;
            actor.actorNr = actorNr;
            actor.simTick = simTick;
            actor.serverSimTick = serverSimTick;
            actor.ping = ping;
            actor.processingSimTick = processingSimTick;
        }
    }
}
