namespace GameLogic.Animation
{
	/// <summary>
	/// Which animator an animation Data belongs to. Sent by its number in game states; the
	/// numbers are the indices of AnimatorHelper's table, so members are only ever appended.
	/// </summary>
	public enum AnimatorType
	{
		None,
		// Runners: 1 to 22.
		BlueRunnerBandolier,
		BlueRunnerBandolierBerry,
		BlueRunnerCheckers,
		BlueRunnerCheckersBerry,
		BlueRunnerSkull,
		BlueRunnerSkullBerry,
		BlueRunnerStripes,
		BlueRunnerStripesBerry,
		GoldRunnerBandolier,
		GoldRunnerBandolierBerry,
		GoldRunnerCheckers,
		GoldRunnerCheckersBerry,
		GoldRunnerSkull,
		GoldRunnerSkullBerry,
		GoldRunnerStripes,
		GoldRunnerStripesBerry,
		BlackRunnerBandolier,
		BlackRunnerBandolierBerry,
		BlackRunnerSkull,
		BlackRunnerSkullBerry,
		BlackRunnerStripes,
		BlackRunnerStripesBerry,
		// Warrior bodies with a sword (the stabs are the mapped ones) or a lance: 23 to 43.
		BlueBandolierSwordSlash,
		BlueBandolierSwordStab,
		BlueCheckersSwordSlash,
		BlueCheckersSwordStab,
		BlueSkullSwordSlash,
		BlueSkullSwordStab,
		BlueStripesSwordSlash,
		BlueStripesSwordStab,
		BlueLance,
		GoldBandolierSwordSlash,
		GoldBandolierSwordStab,
		GoldCheckersSwordSlash,
		GoldCheckersSwordStab,
		GoldSkullSwordSlash,
		GoldSkullSwordStab,
		GoldStripesSwordSlash,
		GoldStripesSwordStab,
		BlackBandolierSwordStab,
		BlackSkullSwordStab,
		BlackStripesSwordStab,
		GoldLance,
		// Warrior bodies with a morning star: 44 to 54.
		BlueBandolierMorningStar,
		BlueCheckersMorningStar,
		BlueSkullMorningStar,
		BlueStripesMorningStar,
		GoldBandolierMorningStar,
		GoldCheckersMorningStar,
		GoldSkullMorningStar,
		GoldStripesMorningStar,
		BlackBandolierMorningStar,
		BlackSkullMorningStar,
		BlackStripesMorningStar,
		// Warrior bodies with a laser: 55 to 65.
		BlueBandolierLaser,
		BlueCheckersLaser,
		BlueSkullLaser,
		BlueStripesLaser,
		GoldBandolierLaser,
		GoldCheckersLaser,
		GoldSkullLaser,
		GoldStripesLaser,
		BlackBandolierLaser,
		BlackSkullLaser,
		BlackStripesLaser,
		// Wings and weapons: 66 to 71.
		BlueWarriorWings,
		GoldWarriorWings,
		BlackWarriorWings,
		MorningStarWeapon,
		BlueLaserWeapon,
		GoldLaserWeapon,
		// Queens: 72 to 74.
		BlueQueen,
		GoldQueen,
		BlackQueen,
		// Everything else, from 75.
		BlueQueenWings,
		GoldQueenWings,
		BlackQueenWings,
		BlackSkullLaserWeapon,
		BlackStripesBandolierLaserWeapon,
		BlueLaserShot,
		BlueMuzzleFlash,
		BerryOffering,
		BerryOfferingAlternate,
		BerryStack,
		UpsideDownBerryStack,
		Dust,
		Snail,
		Shield,
		QueenSpawn,
		TransformGate,
		TransformGateNoUpgrade,
		TransformGateSpeedUpgrade,
		TransformGateSwordUpgrade,
		TransformGateMorningStarUpgrade,
		TransformGateLaserUpgrade,
		TransformGateLanceUpgrade,
		TransformGateShieldUpgrade
	}

	/// <summary>
	/// The attack geometry set a player's animator uses (AttackSystemGeometry.json's
	/// playerAnimatorType); None for animators without one.
	/// </summary>
	public enum PlayerAnimatorType
	{
		None,
		Queen,
		Runner,
		WarriorSword,
		WarriorMorningStar,
		WarriorLaser,
		WarriorLance
	}
}
