/*
 * Feeds keyboard events through Engine's key queue into a fresh InputManager and checks the
 * InputCommand it builds for one fixed tick. PollOneTick follows a client tick: it runs an engine
 * frame so the queued keys take effect, then flushes, polls and collects, expecting exactly one
 * command. Each test releases its keys in finally, so no key stays held into the next test.
 */
using System.Collections.Generic;
using GameLogic.ServerCommands;
using UnityEngine;
using Xunit;

namespace Tests.Client
{
    public class InputManagerTests
    {
        // One fixed tick of GameManager.ClientTick: flush, poll, take the commands.
        static InputCommand PollOneTick(InputManager inputManager)
        {
            // The frame must run before polling, so that keys the caller queued already count as
            // down when PollInput reads them.
            Engine.RunFrame(GameTime.FrameInSec);
            var commands = new List<InputCommand>();
            inputManager.FlushInput();
            inputManager.PollInput(GameTime.FrameInSec);
            inputManager.GetInput(commands);
            // Fails unless exactly one command came out, the single keyboard controller's.
            return Assert.Single(commands);
        }

        static void Release(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
            {
                Engine.QueueKeyUp(key);
            }
            // The key-ups only take effect once a frame has run after them.
            Engine.RunFrame(GameTime.FrameInSec);
        }

        [Fact]
        public void KeyPressPolledIntoTheInputCommandOfInputZero()
        {
            var inputManager = new InputManager();
            Engine.QueueKeyDown(KeyCode.Space);
            Engine.QueueKeyDown(KeyCode.LeftArrow);
            try
            {
                InputCommand command = PollOneTick(inputManager);

                Assert.Equal(0, command.inputID);
                Assert.True(command.action);
                Assert.True(command.left);
                Assert.False(command.right);
                // With only Left held, the analog X axis reads its full -1.
                Assert.Equal(-1f, command.leftAnalogX);
                // Compared to 4 decimal places, so float rounding in deltaTime does not fail the
                // check.
                Assert.Equal(GameTime.FrameInSec, command.deltaTime, 4);
            }
            finally
            {
                Release(KeyCode.Space, KeyCode.LeftArrow);
            }
        }

        [Fact]
        public void MenusKeepMovingAndJumpingButNotGameplayOnlyButtons()
        {
            var inputManager = new InputManager();
            Engine.QueueKeyDown(KeyCode.Space);
            Engine.QueueKeyDown(KeyCode.L);
            try
            {
                // The same held keys are polled under UI controls, then under gameplay controls.
                // Space (action) gets through in both, while L (quaternaryAction) gets through
                // only in gameplay.
                inputManager.EnableUIControlsForAllControllers();
                InputCommand inMenus = PollOneTick(inputManager);
                inputManager.EnableGameControlsForAllControllers();
                InputCommand inPlay = PollOneTick(inputManager);

                Assert.True(inMenus.action);
                Assert.False(inMenus.quaternaryAction);
                Assert.True(inPlay.action);
                Assert.True(inPlay.quaternaryAction);
            }
            finally
            {
                Release(KeyCode.Space, KeyCode.L);
            }
        }
    }
}
