/*
 * Drives the server loop with two runners and checks the physics and game rules they meet: landing
 * on a platform, stopping at a wall, warping across the screen edge, carrying and depositing
 * berries, transforming, riding the snail, and a sword kill. Step feeds one input command per
 * actor per tick, advancing each actor's own client tick, and only actor 1 ever presses buttons.
 * Put teleports an actor's entity and clears its velocity so that each test starts from rest.
 * Setup turns the AI off and spawning instant, starts a match on pod, and reports both clients
 * loaded before any test runs.
 */
using System.Linq;
using GameLogic;
using GameLogic.Base;
using GameLogic.Math;
using GameLogic.ServerCommands;
using GameLogic.Tests;
using GameLogic.Utility;
using Xunit;
using SplunkFormatter = BradeVik.KillerQueenX.Utility.SplunkFormatter;

namespace Tests.GameLogic
{
    /// <summary>
    /// A match on the shipped TestScene map with a blue runner (actor 1) and a red runner (actor 2),
    /// played as the server plays it: each tick every actor's input command goes through
    /// ProcessServerCommand, then Game.Tick runs.
    /// </summary>
    public class SimulationTests
    {
        /// <summary>
        /// Runners meant to stand on the floor are put 0.6 above this y.
        /// </summary>
        const float FloorTop = -11.27f;

        readonly Game game;
        /// <summary>
        /// The array is indexed directly by actor number 1 and 2, so slot 0 is unused.
        /// </summary>
        readonly uint[] clientSimTicks = new uint[3];

        public SimulationTests()
        {
            Game.splunkLogger = new SplunkLogger(new Logger(), new SplunkFormatter());
            game = new Game(new Logger(), DotNetGamePlatform.Instance, new PassthroughStringSanitizer());
            // gameConfiguration is static, so these settings hold for every Game in the process,
            // not only this one.
            Game.gameConfiguration.ai.enabled = false;
            Game.gameConfiguration.debugParams.instantSpawn = true;
            for (int actorNr = 1; actorNr <= 2; actorNr++)
            {
                game.AssignPlayers(actorNr, new[] { 0 }, null, actorNr == 1 ? Team.Color.Blue : Team.Color.Red);
                game.gameState.GetPlayer(actorNr, 0).type = Entity.EntityType.Runner;
            }
            game.gameState.selectedLevelId = Level.GetLevelByShortHand("pod").id;
            game.StartMatch(true, false, false);
            for (int actorNr = 1; actorNr <= 2; actorNr++)
            {
                game.ProcessServerCommand(new ServerCommand(ServerCommand.Type.ClientLoaded, null), game.gameState.GetActor(actorNr));
            }
            Step(2);
        }

        Entity Player(int actorNr)
        {
            return game.gameState.GetEntityByActorNr(actorNr, 0);
        }

        void Step(int ticks, int blueButtons = 0)
        {
            for (int i = 0; i < ticks; i++)
            {
                for (int actorNr = 1; actorNr <= 2; actorNr++)
                {
                    // serverSimTick echoes the server actor's current tick, and deltaTime matches
                    // the interval each tick advances by.
                    var command = new InputCommand { inputID = 0, clientSimTick = ++clientSimTicks[actorNr], serverSimTick = game.GetServerActor().simTick, deltaTime = Game.UpdateInterval };
                    command.mask = actorNr == 1 ? blueButtons : 0;
                    game.ProcessServerCommand(new ServerCommand(ServerCommand.Type.InputCommand, command), game.gameState.GetActor(actorNr));
                }
                // Commands go in before the tick, so each tick simulates with the inputs just
                // received.
                game.Tick(Game.UpdateInterval);
            }
        }

        Entity Put(int actorNr, float x, float y)
        {
            Entity entity = Player(actorNr);
            Simulation.ChangeEntityPosition(game, entity, new Vector2(x, y));
            // Zeroing dP drops any velocity the entity had, so it starts from rest at its new
            // position.
            entity.dP = Vector2.zero;
            return entity;
        }

        [Fact]
        public void RunnerDroppedAbovePlatformLandsAndStays()
        {
            // The platform is found by its exact position; the runner drops from y = -4, which is
            // 4.75 above the platform's centre.
            Entity platform = game.gameState.entities.First(e => e.inUse && e.isWall && e.pos == new Vector2(-8, -8.75f));
            Entity runner = Put(1, -8, -4);

            Step(90);
            Assert.True(runner.isGrounded);
            // The collider's bottom must rest on the platform's top within 0.01, neither sunk in
            // nor floating.
            Assert.InRange(runner.colliderRect.min.y - platform.colliderRect.max.y, 0, 0.01f);

            float landedY = runner.pos.y;
            Step(60);
            Assert.True(runner.isGrounded);
            // After 60 more ticks y is exactly unchanged, so the grounded runner neither sinks nor
            // jitters.
            Assert.Equal(landedY, runner.pos.y);
        }

        [Fact]
        public void RunnerStopsAtWallAndComesInOnOtherSideThroughSideWarp()
        {
            // This is the first wall in use that is taller than it is wide.
            Entity wall = game.gameState.entities.First(e => e.inUse && e.isWall && e.dim.x < e.dim.y);

            // Into the low wall on the floor: stopped against its side, and kept there.
            Entity runner = Put(1, wall.pos.x - 1.5f, FloorTop + 0.6f);
            // Starting 1.5 units left of the wall's centre, 60 ticks of holding Right bring the
            // runner against its side.
            Step(60, InputCommand.Flag.Right);
            Assert.InRange(wall.colliderRect.min.x - runner.colliderRect.max.x, 0, 0.01f);
            float stoppedX = runner.pos.x;
            // Ten more ticks of pushing must not move it at all.
            Step(10, InputCommand.Flag.Right);
            Assert.Equal(stoppedX, runner.pos.x);
            Assert.True(runner.isGrounded);

            // Out through the left edge: in again at the right, on the same floor.
            runner = Put(1, -20, FloorTop + 0.6f);
            // Ten idle ticks let the runner settle on the floor before its height is taken.
            Step(10);
            float floorY = runner.pos.y;
            Step(40, InputCommand.Flag.Left);
            // After 40 ticks of Left from x = -20, the runner must lie between the wall's right
            // side and the screen's right bound, so it left at the left edge and came in at the
            // right.
            Assert.InRange(runner.pos.x, wall.colliderRect.max.x, game.world.screenBounds.max.x);
            Assert.Equal(floorY, runner.pos.y);
            Assert.True(runner.isGrounded);
        }

        [Fact]
        public void RunnerTakesBerryFromStackDepositsOneAndTransformsWithAnother()
        {
            Entity runner = Put(1, -9.2f, -7.9f);
            Step(5);
            // Five ticks at this spot are enough for the runner to be holding a berry.
            Assert.True(runner.isHoldingBerry);

            Put(1, -12.4f, -5.2f);
            Step(240);
            // After 240 ticks at the second spot, blue has one berry counted and the runner holds
            // none.
            Assert.Equal(1, game.gameState.blueTeam.berryCount);
            Assert.False(runner.isHoldingBerry);

            Put(1, -9.2f, -7.9f);
            Step(5);
            Put(1, -6.8f, -7.9f);
            Step(240);
            // A second berry taken to a third spot turns the runner into a warrior.
            Assert.Equal(Entity.EntityType.Warrior, runner.entityType);
        }

        [Fact]
        public void RiddenSnailEatsOtherTeamsRunner()
        {
            Entity rider = Put(1, -1.6f, FloorTop + 0.6f);
            Step(10, InputCommand.Flag.Right);
            // After moving right for ten ticks, the blue runner must be riding the snail.
            Assert.True(rider.isRidingSnail);

            Entity red = Put(2, -4, FloorTop + 0.6f);
            // The red runner is put 2.4 units left of where the rider started, and the rider holds
            // Left toward it.
            Step(120, InputCommand.Flag.Left);
            Assert.True(red.isBeingEatenBySnail);
        }

        [Fact]
        public void SwordKillsRunnerItsAttackVolumeReaches()
        {
            Entity warrior = Player(1);
            game.ChangeEntityType(warrior, Entity.EntityType.Warrior, Attack.Type.Sword);
            Put(1, -5, FloorTop + 0.6f);
            // Warrior and victim start 3 units apart on the floor.
            Entity victim = Put(2, -2, FloorTop + 0.6f);
            Step(10);
            // Both lose their invincibility before any swing.
            warrior.DisableInvinciblity();
            victim.DisableInvinciblity();
            Game.gameConfiguration.debugParams.instantSpawn = false;

            // Out of reach, the swing touches nothing.
            Step(1, InputCommand.Flag.SecondaryAction);
            Step(60);
            Assert.False(victim.died);

            // Moved to 1 unit from the warrior's x of -5, the victim is now within the swing's
            // reach.
            Put(2, -4, FloorTop + 0.6f);
            Step(1);
            Step(1, InputCommand.Flag.SecondaryAction);
            Step(20);
            Assert.True(victim.died);
            // A precision of 2 compares the death x with -4 to two decimal places.
            Assert.Equal(-4, victim.deathPosition.x, 2);
        }
    }
}
