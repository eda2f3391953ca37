/*
 * Animates a transform gate on three layers: the gate itself in animationData[0] and two upgrade
 * choices in animationData[1] and [2]. While the gate entity is occupied, the gate stays closed
 * and the chosen upgrade shows as selected, or as confirmed once the gate's selection is locked,
 * with the other shown as unselected. When the gate empties, it plays opening with the chosen
 * upgrade confirmed, and then all three layers return to idle. AnimatorTypeForUpgrade maps an
 * upgrade type to an animator type for an upgrade slot.
 */
using System;

namespace GameLogic.Animation
{
	public static class TransformGateAnimator
	{
        /// <summary>
        /// Config map for the gate layer. It supplies the opening duration and is passed to
        /// UpdateCurrentTime for layer 0.
        /// </summary>
        public static ConfigMap gateConfigMap;
        /// <summary>
        /// Config map shared by both upgrade layers.
        /// </summary>
        public static ConfigMap upgradeConfigMap;

        public static void Update(Game game, Entity entity, float dT)
		{
			var gateData = entity.animationData[0];
            var upgradeData1 = entity.animationData[1];
            var upgradeData2 = entity.animationData[2];

			// All three clocks advance together before any transition, so the opening duration
			// check sees this frame's time.
			gateData.animationCurrentTime += dT;
            upgradeData1.animationCurrentTime += dT;
            upgradeData2.animationCurrentTime += dT;

			States states = Game.animationStates;

            if (entity.isOccupied)
            {
                // The gate record is looked up every occupied frame to read selectionLocked.
                TransformGate gate = game.gameState.GetGateByEntityID(entity.id);

                if (gateData.animationState != states.closed)
                {
                    AnimatorHelper.TransitionToNewState(gateData, states.closed);
                }

                // Index 0 picks the first upgrade layer; any other index picks the second.
                if (entity.selectedUpgradeIndex == 0)
                {
                    if (gate.selectionLocked)
                    {
                        UpdateSelectedState(upgradeData1, states.confirmed);
                    }
                    else
                    {
                        UpdateSelectedState(upgradeData1, states.selected);
                    }

                    UpdateSelectedState(upgradeData2, states.unselected);
                } else
                {
                    if (gate.selectionLocked)
                    {
                        UpdateSelectedState(upgradeData2, states.confirmed);
                    }
                    else
                    {
                        UpdateSelectedState(upgradeData2, states.selected);
                    }

                    UpdateSelectedState(upgradeData1, states.unselected);
                }
            }
            else
            {
                // Opening is entered only on the first free frame after closed. The chosen upgrade
                // is forced to confirmed there, in case the lock was never shown while the gate
                // was occupied.
                if (gateData.animationState == states.closed)
                {
                    AnimatorHelper.TransitionToNewState(gateData, states.opening);

                    if (entity.selectedUpgradeIndex == 0)
                    {
                        if (upgradeData1.animationState != states.confirmed)
                        {
                            UpdateSelectedState(upgradeData1, states.confirmed);
                        }
                    }
                    else
                    {
                        if (upgradeData2.animationState != states.confirmed)
                        {
                            UpdateSelectedState(upgradeData2, states.confirmed);
                        }
                    }
                }
                else if (gateData.animationState == states.opening && gateData.animationCurrentTime >= gateConfigMap[states.opening].duration)
                {
                    AnimatorHelper.TransitionToNewState(gateData, states.idle);
                    AnimatorHelper.TransitionToNewState(upgradeData1, states.idle);
                    AnimatorHelper.TransitionToNewState(upgradeData2, states.idle);
                }
            }

            AnimatorHelper.UpdateCurrentTime(gateData, gateConfigMap);
            AnimatorHelper.UpdateCurrentTime(upgradeData1, upgradeConfigMap);
            AnimatorHelper.UpdateCurrentTime(upgradeData2, upgradeConfigMap);
        }

        /// <summary>
        /// Transitions only when the state differs, so a state held across frames is not re-entered
        /// every frame.
        /// </summary>
        private static void UpdateSelectedState(Data data, int state)
        {
            if (data.animationState != state)
            {
                AnimatorHelper.TransitionToNewState(data, state);
            }
        }

        /// <summary>
        /// Unlisted upgrade types fall back to TransformGateNoUpgrade.
        /// </summary>
        public static AnimatorType AnimatorTypeForUpgrade(Upgrade upgrade)
        {
            AnimatorType animatorType = AnimatorType.TransformGateNoUpgrade;

            switch (upgrade.type)
            {
                case Upgrade.Type.Sword:
                    animatorType = AnimatorType.TransformGateSwordUpgrade;
                    break;
                case Upgrade.Type.MorningStar:
                    animatorType = AnimatorType.TransformGateMorningStarUpgrade;
                    break;
                case Upgrade.Type.Laser:
                    animatorType = AnimatorType.TransformGateLaserUpgrade;
                    break;
                case Upgrade.Type.Speed:
                    animatorType = AnimatorType.TransformGateSpeedUpgrade;
                    break;
                case Upgrade.Type.Shield:
                    animatorType = AnimatorType.TransformGateShieldUpgrade;
                    break;
                case Upgrade.Type.Lance:
                    animatorType = AnimatorType.TransformGateLanceUpgrade;
                    break;
            }

            return animatorType;
        }
	}
}
