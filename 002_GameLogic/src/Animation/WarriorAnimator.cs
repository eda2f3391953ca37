/*
 * Chooses, each frame, which animator set drives a warrior's three animation layers, then advances
 * them. The body animator is picked from team color, the player's skin, the main attack type and a
 * slash-or-stab setting, with a black-team override applied on top, and the body layer is then
 * handed to FlyerAnimator. The wings are typed from the team alone and advanced after the body,
 * reading the body layer. The weapon layer either follows the body layer, is handed to
 * LaserWeaponAnimator, or is switched off, depending on the attack type.
 */
using GameLogic;

namespace GameLogic.Animation
{
    /// <summary>
    /// Holds no per-warrior state of its own; everything that changes between frames lives in the
    /// entity's animationData entries.
    /// </summary>
    public static class WarriorAnimator
    {
        /// <summary>
        /// Shared by every warrior and passed unchanged into FlyerAnimator.UpdateBody;
        /// wingsConfigMap plays the same part for UpdateWings.
        /// </summary>
        public static ConfigMap bodyConfigMap;
        public static ConfigMap wingsConfigMap;

        /// <summary>
        /// Expects animationData to hold at least three entries: 0 for the body, 1 for the wings
        /// and 2 for the weapon. The steps run in a fixed order: the body animator type is chosen
        /// before the body is advanced, and the wings are advanced after the body because
        /// UpdateWings is given the body layer as well as its own.
        /// </summary>
        public static void Update(Game game, Entity entity, float dT, ServerCommands.InputCommand currentInputCommand, ServerCommands.InputCommand lastInputCommand)
        {
            // The state and time in this body layer are read again below by the wings and weapon
            // steps.
            Data bodyAnimation = entity.animationData[0];
            UpdateAnimatorType(game, entity, bodyAnimation);
            // Runs the shared flyer body logic, supplying the warrior's own config map, move spec
            // and animation parameters.
            FlyerAnimator.UpdateBody(game, entity, currentInputCommand, lastInputCommand, bodyAnimation, dT, bodyConfigMap, WarriorBrain.moveSpec, Game.gameConfiguration.animationParams.warrior);

            Data wingsAnimation = entity.animationData[1];
            UpdateWingsAnimatorType(game, entity, wingsAnimation);
            FlyerAnimator.UpdateWings(game, entity, bodyAnimation, wingsAnimation, dT, wingsConfigMap);

            // How the weapon layer is handled depends only on mainAttackType; the body animator
            // type chosen above plays no part in it.
            Data morningStarAnimation = entity.animationData[2];
            switch (entity.mainAttackType)
            {
                case Attack.Type.MorningStar:
                    morningStarAnimation.animatorType = AnimatorType.MorningStarWeapon;
                    // While the attack system reports an attack phase, the weapon plays the attack
                    // state; otherwise it copies whatever state the body is in.
                    if (AttackSystem.InAttackPhase(entity))
                    {
                        morningStarAnimation.animationState = Game.animationStates.attack;
                    }
                    else
                    {
                        morningStarAnimation.animationState = bodyAnimation.animationState;
                    }
                    // The time is copied from the body in both cases, so the weapon keeps to the
                    // body's clock even while it shows the attack state.
                    morningStarAnimation.animationCurrentTime = bodyAnimation.animationCurrentTime;
                    break;
                case Attack.Type.Laser:
                    // The laser weapon is advanced by its own animator, and this branch does not
                    // write slot 2.
                    LaserWeaponAnimator.Update(game, entity, dT);
                    break;
                default:
                    // Sword, Lance, KFP3 and every other type that is neither MorningStar nor
                    // Laser get no animator on slot 2.
                    morningStarAnimation.animatorType = AnimatorType.None;
                    break;
            }
        }

        /// <summary>
        /// Picks the body animator type in two passes: first a Blue or Gold variant from team
        /// color, attack type and skin, then a Black replacement when the entity's team is a black
        /// team. If no player is found for the entity's actor number and input ID, nothing is
        /// written and the previous type stays. A skin or attack type that no case matches also
        /// leaves the previous type in place.
        /// </summary>
        private static void UpdateAnimatorType(Game game, Entity entity, Data data)
        {
            // Looks the player up by the pair of actor number and input ID, since several AI
            // players share the server actor number and differ only by input ID.
            Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);
            if (player != null)
            {
                // team is used only by the black-team pass at the end; the Blue or Gold choice
                // reads entity.teamColor instead.
                Team team = game.GetEntityTeam(entity);
                // Only Blue gets Blue variants; every other team color falls through to the Gold
                // branch below.
                if (entity.teamColor == Team.Blue)
                {
                    switch (entity.mainAttackType)
                    {
                        // Sword is the only attack with two variants per skin, and the single
                        // global slashAttackAnimation flag picks Slash over Stab for every warrior
                        // alike.
                        case Attack.Type.Sword:
                            switch (player.entitySkin)
                            {
                                case Entity.EntitySkin.Stripes:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.BlueStripesSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.BlueStripesSwordStab;
                                    }
                                    break;
                                case Entity.EntitySkin.Skull:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.BlueSkullSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.BlueSkullSwordStab;
                                    }
                                    break;
                                case Entity.EntitySkin.Checkers:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.BlueCheckersSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.BlueCheckersSwordStab;
                                    }
                                    break;
                                case Entity.EntitySkin.Bandolier:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.BlueBandolierSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.BlueBandolierSwordStab;
                                    }
                                    break;
                            }
                            break;
                        // MorningStar and KFP3 share the same morning star animators.
                        case Attack.Type.MorningStar:
                        case Attack.Type.KFP3:
                            switch (player.entitySkin)
                            {
                                case Entity.EntitySkin.Stripes:
                                    data.animatorType = AnimatorType.BlueStripesMorningStar;
                                    break;
                                case Entity.EntitySkin.Skull:
                                    data.animatorType = AnimatorType.BlueSkullMorningStar;
                                    break;
                                case Entity.EntitySkin.Checkers:
                                    data.animatorType = AnimatorType.BlueCheckersMorningStar;
                                    break;
                                case Entity.EntitySkin.Bandolier:
                                    data.animatorType = AnimatorType.BlueBandolierMorningStar;
                                    break;
                            }
                            break;
                        case Attack.Type.Laser:
                            switch (player.entitySkin)
                            {
                                case Entity.EntitySkin.Stripes:
                                    data.animatorType = AnimatorType.BlueStripesLaser;
                                    break;
                                case Entity.EntitySkin.Skull:
                                    data.animatorType = AnimatorType.BlueSkullLaser;
                                    break;
                                case Entity.EntitySkin.Checkers:
                                    data.animatorType = AnimatorType.BlueCheckersLaser;
                                    break;
                                case Entity.EntitySkin.Bandolier:
                                    data.animatorType = AnimatorType.BlueBandolierLaser;
                                    break;
                            }
                            break;
                        // Lance has one animator per color, whatever the skin.
                        case Attack.Type.Lance:
                            data.animatorType = AnimatorType.BlueLance;
                            break;

                    }
                }
                else
                {
                    // Mirrors the Blue branch case for case, with Gold animators.
                    switch (entity.mainAttackType)
                    {
                        case Attack.Type.Sword:
                            switch (player.entitySkin)
                            {
                                case Entity.EntitySkin.Stripes:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.GoldStripesSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.GoldStripesSwordStab;
                                    }
                                    break;
                                case Entity.EntitySkin.Skull:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.GoldSkullSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.GoldSkullSwordStab;
                                    }
                                    break;
                                case Entity.EntitySkin.Checkers:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.GoldCheckersSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.GoldCheckersSwordStab;
                                    }
                                    break;
                                case Entity.EntitySkin.Bandolier:
                                    if (Game.gameConfiguration.animationParams.warrior.slashAttackAnimation)
                                    {
                                        data.animatorType = AnimatorType.GoldBandolierSwordSlash;
                                    }
                                    else
                                    {
                                        data.animatorType = AnimatorType.GoldBandolierSwordStab;
                                    }
                                    break;
                            }
                            break;
                        case Attack.Type.MorningStar:
                        case Attack.Type.KFP3:
                            switch (player.entitySkin)
                            {
                                case Entity.EntitySkin.Stripes:
                                    data.animatorType = AnimatorType.GoldStripesMorningStar;
                                    break;
                                case Entity.EntitySkin.Skull:
                                    data.animatorType = AnimatorType.GoldSkullMorningStar;
                                    break;
                                case Entity.EntitySkin.Checkers:
                                    data.animatorType = AnimatorType.GoldCheckersMorningStar;
                                    break;
                                case Entity.EntitySkin.Bandolier:
                                    data.animatorType = AnimatorType.GoldBandolierMorningStar;
                                    break;
                            }
                            break;
                        case Attack.Type.Laser:
                            switch (player.entitySkin)
                            {
                                case Entity.EntitySkin.Stripes:
                                    data.animatorType = AnimatorType.GoldStripesLaser;
                                    break;
                                case Entity.EntitySkin.Skull:
                                    data.animatorType = AnimatorType.GoldSkullLaser;
                                    break;
                                case Entity.EntitySkin.Checkers:
                                    data.animatorType = AnimatorType.GoldCheckersLaser;
                                    break;
                                case Entity.EntitySkin.Bandolier:
                                    data.animatorType = AnimatorType.GoldBandolierLaser;
                                    break;
                            }
                            break;
                        case Attack.Type.Lance:
                            data.animatorType = AnimatorType.GoldLance;
                            break;
                    }
                }
                // Swaps a Blue or Gold type for its Black counterpart only for Stab swords,
                // morning stars and lasers on the Stripes, Bandolier and Skull skins; Checkers
                // skins, Slash swords and Lance keep their Blue or Gold type. For example, a Gold
                // warrior with the Skull skin and a KFP3 attack gets GoldSkullMorningStar above
                // and BlackSkullMorningStar here.
                if (team.blackTeam)
                {
                    switch (data.animatorType)
                    {
                        case AnimatorType.BlueStripesSwordStab:
                        case AnimatorType.GoldStripesSwordStab:
                            data.animatorType = AnimatorType.BlackStripesSwordStab;
                            break;
                        case AnimatorType.BlueBandolierSwordStab:
                        case AnimatorType.GoldBandolierSwordStab:
                            data.animatorType = AnimatorType.BlackBandolierSwordStab;
                            break;
                        case AnimatorType.BlueSkullSwordStab:
                        case AnimatorType.GoldSkullSwordStab:
                            data.animatorType = AnimatorType.BlackSkullSwordStab;
                            break;

                        case AnimatorType.BlueBandolierMorningStar:
                        case AnimatorType.GoldBandolierMorningStar:
                            data.animatorType = AnimatorType.BlackBandolierMorningStar;
                            break;
                        case AnimatorType.BlueSkullMorningStar:
                        case AnimatorType.GoldSkullMorningStar:
                            data.animatorType = AnimatorType.BlackSkullMorningStar;
                            break;
                        case AnimatorType.BlueStripesMorningStar:
                        case AnimatorType.GoldStripesMorningStar:
                            data.animatorType = AnimatorType.BlackStripesMorningStar;
                            break;

                        case AnimatorType.BlueBandolierLaser:
                        case AnimatorType.GoldBandolierLaser:
                            data.animatorType = AnimatorType.BlackBandolierLaser;
                            break;
                        case AnimatorType.BlueSkullLaser:
                        case AnimatorType.GoldSkullLaser:
                            data.animatorType = AnimatorType.BlackSkullLaser;
                            break;
                        case AnimatorType.BlueStripesLaser:
                        case AnimatorType.GoldStripesLaser:
                            data.animatorType = AnimatorType.BlackStripesLaser;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Wings depend on the team alone, not on skin or weapon, and are set each frame without a
        /// player lookup. A black team wins over color; then Red gets Gold wings and any other
        /// color gets Blue wings. This test checks for Red while the body's checks for Blue, so the
        /// two agree for Red and Blue.
        /// </summary>
        private static void UpdateWingsAnimatorType(Game game, Entity entity, Data data)
        {
            Team team = game.GetEntityTeam(entity);
            if (team.blackTeam)
            {
                data.animatorType = AnimatorType.BlackWarriorWings;
            }
            else if (entity.teamColor == Team.Red)
            {
                data.animatorType = AnimatorType.GoldWarriorWings;
            }
            else
            {
                data.animatorType = AnimatorType.BlueWarriorWings;
            }
        }
    }
}
