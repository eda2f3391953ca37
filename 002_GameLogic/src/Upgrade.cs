/*
 * Describes one upgrade slot, a type and whether it can be taken, and both fields are serialized
 * with the game state. Static members hold an image path per type, which UpdateConfig rebuilds
 * from configuration, and a dev console legend built in one shared StringBuilder.
 * UpgradeTypeFromAttackType maps attack types to upgrade types.
 */
using GameLogic.Utility;
using static GameLogic.Utility.GameStateSerializer;
using System.Text;
using System.Collections.Generic;
using GameLogic.Math;

namespace GameLogic
{
    [GameStateSerializerObject]
    public class Upgrade
    {
        /// <summary>
        /// Compares types by their int value, for collections that take an
        /// IEqualityComparer&lt;Type&gt;.
        /// </summary>
        public struct TypeComparer : IEqualityComparer<Type>
        {
            public bool Equals(Type x, Type y)
            {
                return x == y;
            }

            public int GetHashCode(Type obj)
            {
                return ((int)obj).GetHashCode();
            }
        }

        public enum Type
        {
            None,
            Sword,
            MorningStar,
            PhysicalMorningStar,
            KFP3,
            Lance,
            Laser,
            Speed,
            Shield,
            End
        }

        static StringBuilder devConStringBuilder;
        public static Dictionary<Type, string> imagePaths;

        [GameStateSerializerField]
        public bool available;
        [GameStateSerializerField]
        public Type type;

        static Upgrade()
        {
            devConStringBuilder = new StringBuilder();
            imagePaths = new Dictionary<Type, string>();
        }

        /// <summary>
        /// Rebuilt from scratch on each call: disabled entries get no path, and a later entry with
        /// the same type overwrites an earlier one.
        /// </summary>
        public static void UpdateConfig(List<GameConfigurationSerializer.Upgrade> upgrades)
        {
            imagePaths.Clear();
            foreach (var upgrade in upgrades)
            {
                if (upgrade.enabled)
                {
                    imagePaths[upgrade.type] = upgrade.imagePath;
                }
            }
        }

        public void CopyTo(Upgrade upgrade)
        {
            upgrade.available = this.available;
            upgrade.type = this.type;
        }

        public static string ListDevConMenu()
        {
            // Length 0 empties the shared builder and Capacity 0 shrinks its buffer back down.
            devConStringBuilder.Length = 0;
            devConStringBuilder.Capacity = 0;
            devConStringBuilder.AppendLine("Upgrade Legend:");
            // Skips None and End, so each real type is listed with its int value, e.g. "- Sword :
            // 1".
            for (int i = 1; i < (int)Type.End; ++i)
            {
                Type type = (Type)i;
                devConStringBuilder.Append("- ");
                devConStringBuilder.Append(type.ToString());
                devConStringBuilder.Append(" : ");
                devConStringBuilder.Append(i);
                devConStringBuilder.Append("\n");
            }

            return devConStringBuilder.ToString();
        }

        public static Type UpgradeTypeFromAttackType(Attack.Type attackType)
        {
            var upgradeType = Type.None;

            // Attack types without a case return None, and Speed and PhysicalMorningStar are never
            // produced by this mapping.
            switch (attackType)
            {
                case Attack.Type.Sword:
                    upgradeType = Type.Sword;
                    break;
                case Attack.Type.MorningStar:
                    upgradeType = Type.MorningStar;
                    break;
                case Attack.Type.Shield:
                    upgradeType = Type.Shield;
                    break;
                case Attack.Type.KFP3:
                    upgradeType = Type.KFP3;
                    break;
                case Attack.Type.Lance:
                    upgradeType = Type.Lance;
                    break;
                case Attack.Type.Laser:
                    upgradeType = Type.Laser;
                    break;
            }

            return upgradeType;
        }
    }
}
