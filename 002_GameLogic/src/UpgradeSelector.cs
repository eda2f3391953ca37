/*
 * Turns a player's input into a choice between the upgrades offered by a transform gate, writing
 * the chosen slot into the caller's selectionIndex. Depending on configuration the choice comes
 * from bumper presses or from the left stick and left/right input, and each candidate goes through
 * ValidSelection, which rejects upgrades that are unavailable or that the gate entity already has
 * as speed boost or shield. Pressing action locks the gate so later calls choose nothing.
 */
using GameLogic.Math;
using GameLogic.ServerCommands;
using System;


namespace GameLogic
{
    public class UpgradeSelector
    {
        public const int LeftSelectionIndex = 0;
        public const int RightSelectionIndex = 1;

        /// <summary>
        /// Stick magnitude the left stick must exceed before its direction picks a slot.
        /// </summary>
        public static float selectionMenuMagnitude;

        public static bool alwaysShowMenu
        {
            get { return Game.gameConfiguration.alwaysShowUpgradeMenu; }
        }

        /// <summary>
        /// Returns true only when this call made a valid choice; selectionIndex is written only
        /// then.
        /// </summary>
        public static bool GetSelectedUpgrade(InputCommand currentInputCommand, InputCommand lastInputCommand, Entity gateEntity, TransformGate gate, ref uint selectionIndex)
        {
            bool didSelect = false;

            if (!gate.selectionLocked)
            {
                int index = 0;
                Vector2 pos = new Vector2(currentInputCommand.leftAnalogX, currentInputCommand.leftAnalogY);

                // When both slots hold the same upgrade type the call returns true at once,
                // leaving selectionIndex unchanged and skipping validation and the action lock.
                if (gate.upgrades[LeftSelectionIndex].type == gate.upgrades[RightSelectionIndex].type)
                {
                    index = LeftSelectionIndex;
                    return true;
                }

                if (Game.gameConfiguration.bumpersChooseUpgrade)
                {
                    // Left bumper is checked first, so if both register in the same command the
                    // left slot is taken.
                    if (InputCommand.ButtonPressed(InputCommand.Flag.LeftBumper, currentInputCommand, lastInputCommand))
                    {
                        index = LeftSelectionIndex;
                        didSelect = ValidSelection(gate, gateEntity, index);
                    }
                    else if (InputCommand.ButtonPressed(InputCommand.Flag.RightBumper, currentInputCommand, lastInputCommand))
                    {
                        index = RightSelectionIndex;
                        didSelect = ValidSelection(gate, gateEntity, index);
                    }
                }
                else
                {
                    // Digital left/right is used only while the stick sits exactly at rest; left
                    // wins if both are held.
                    if (pos.magnitude == 0 && (currentInputCommand.left || currentInputCommand.right))
                    {
                        index = currentInputCommand.left ? LeftSelectionIndex : RightSelectionIndex;
                        didSelect = ValidSelection(gate, gateEntity, index);
                    }
                    else
                    {
                        if (pos.magnitude > selectionMenuMagnitude)
                        {
                            // One upgrade always picks the left slot; counts other than 1 and 2
                            // leave index at 0, the left slot.
                            switch (gate.upgradeCount)
                            {
                                case 1:
                                    index = LeftSelectionIndex;
                                    break;

                                case 2:
                                    index = HandleTwoUpgrades(pos, gate.upgrades);
                                    break;
                            }


                            didSelect = ValidSelection(gate, gateEntity, index);
                        }
                    }
                }

                // The lock is set after this call's choice is made, so the choice made on the
                // action press still counts.
                if (currentInputCommand.action)
                {
                    gate.selectionLocked = true;
                }


                if (didSelect)
                {
                    selectionIndex = (uint)index;
                }
            }

            return didSelect;
        }

        /// <summary>
        /// Atan2 gives an angle in (-π, π]. Any stick with x &gt;= 0 picks slot 1; with x &lt; 0,
        /// only angles above 3π/4 (about 2.356) pick slot 0. For example (-1, 0.5) gives about
        /// 2.678 and slot 0, while (-0.5, 1) gives about 2.034 and (-1, -0.1) about -3.04, both
        /// slot 1.
        /// </summary>
        private static int HandleTwoUpgrades(Vector2 pos, Upgrade[] upgrades)
        {
            int index = 0;

            double angle = System.Math.Atan2(pos.y, pos.x);

            if (pos.x < 0)
            {
                double upper = 3f * System.Math.PI / 4f;

                if (angle > upper)
                {
                    index = 0;
                }
                else
                {
                    index = 1;
                }
            }
            else
            {
                index = 1;
            }

            return index;
        }

        /// <summary>
        /// Checks run in order and the first failure decides; a speed upgrade is refused while the
        /// gate entity has a speed boost, and a shield upgrade while it has a shield.
        /// </summary>
        private static bool ValidSelection(TransformGate gate, Entity gateEntity, int index)
        {
            bool valid = true;

            Upgrade upgrade = gate.upgrades[index];

            if (!upgrade.available)
            {
                valid = false;
            }
            else if (gateEntity.hasSpeedBoost && upgrade.type == Upgrade.Type.Speed)
            {
                valid = false;
            }
            else if (gateEntity.hasShield && upgrade.type == Upgrade.Type.Shield)
            {
                valid = false;
            }

            return valid;
        }
    }
}
