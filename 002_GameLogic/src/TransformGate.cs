/*
 * Tracks one transform gate entity and its upgrade slots, at most two of them. The list
 * constructor fills the slots in enum order and counts them in upgradeCount.
 * FirstAvailableUpgradeIndex chooses which slot an entity would get, and Bless turns taken slots
 * back on and records the time. entityID, upgradeCount and the two timing fields carry serializer
 * attributes.
 */
using static GameLogic.Utility.GameStateSerializer;
using System.Collections.Generic;
using System.Linq;

namespace GameLogic
{
    [GameStateSerializerObject]
    public class TransformGate
    {
        private const int MaxUpgradeCount = 2;
        [GameStateSerializerField]
        public uint entityID;
        [GameStateSerializerField]
        public int upgradeCount;
        public Upgrade[] upgrades;
        public bool selectionLocked;// goes back to false when neither runner is present
        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public float timeBlessed;
        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public float timeHeld;

        /// <summary>
        /// All slots are allocated up front, so unused slots exist with available false.
        /// </summary>
        public TransformGate()
        {
            upgrades = new Upgrade[MaxUpgradeCount];
            for (int i = 0; i < MaxUpgradeCount; i++)
            {
                upgrades[i] = new Upgrade();
            }
            upgradeCount = 0;
            timeBlessed = 0f;
            timeHeld = 0f;
        }

        /// <summary>
        /// Expects at most MaxUpgradeCount types. Sorting by enum value makes the slot order
        /// independent of the order of the list.
        /// </summary>
        public TransformGate(uint entityID, List<Upgrade.Type> upgrades)
            : this()
        {
            this.entityID = entityID;
            var orderedUpgradesByType = upgrades.OrderBy(u => (int)u);
            for (int i = 0; i < orderedUpgradesByType.Count(); i++)
            {
                this.upgrades[i].type = orderedUpgradesByType.ElementAt(i);
                this.upgrades[i].available = true;
                upgradeCount++;
            }
        }

        /// <summary>
        /// selectionLocked, timeBlessed and timeHeld are not copied here.
        /// </summary>
        public void CopyTo(TransformGate gate)
        {
            gate.entityID = this.entityID;
            gate.upgradeCount = this.upgradeCount;
            for (int i = 0; i < this.upgrades.Length; i++)
            {
                this.upgrades[i].CopyTo(gate.upgrades[i]);
            }
        }

        public bool HasUpgradeAvailable()
        {
            var retVal = false;
            // For now the upgrade you get is not randomized and can only 
            // toggle between the available options.

            // Verify that there is at least one more upgrade available
            for (int i = 0; i < this.upgrades.Length; ++i)
            {
                if (this.upgrades[i].available)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        public uint FirstAvailableUpgradeIndex(Entity entity)
        {
            uint nextUpgradeIndex = 0;

            // Only filled slots are checked, and a Shield or Speed slot is skipped when the entity
            // already has that boost. Example: with slots [Speed, Sword] both available and an
            // entity that has a speed boost, the result is 1. When no slot qualifies the result is
            // 0, the same as the first slot.
            for (uint i = 0; i < this.upgradeCount; ++i)
            {
                var nextUpgrade = this.upgrades[i];
                if (nextUpgrade.available)
                {
                    bool checkMore = false;
                    if (nextUpgrade.type != Upgrade.Type.Shield && nextUpgrade.type != Upgrade.Type.Speed)
                    {
                        checkMore = true;
                    }
                    else if (nextUpgrade.type == Upgrade.Type.Shield && !entity.hasShield)
                    {
                        checkMore = true;
                    }
                    else if (nextUpgrade.type == Upgrade.Type.Speed && !entity.hasSpeedBoost)
                    {
                        checkMore = true;
                    }
                    if (checkMore)
                    {
                        nextUpgradeIndex = i;
                        break;
                    }
                }
            }

            return nextUpgradeIndex;
        }

        // Returns True if the gate gave any new upgrades 
        public bool Bless(Game game)
        {
            int updateCount = 0;
            // Re-enables each filled slot that was taken; the result is true only if at least one
            // slot changed.
            for (int i = 0; i < this.upgradeCount; ++i)
            {
                if(!this.upgrades[i].available)
                {
                    this.upgrades[i].available = true;
                    updateCount++;
                }
            }
            // timeHeld is the gap between the previous bless and this one; blessing at 40 and then
            // at 55 gives 15. It is skipped on the first bless, while timeBlessed is still 0.
            if (this.timeBlessed > 0f)
            {
                this.timeHeld = game.gameState.serverTime - this.timeBlessed;
            }
            this.timeBlessed = game.gameState.serverTime;

            return updateCount > 0 ? true : false;
        }
    }
}
