using System;
using System.Collections.Generic;
using System.Linq;
using GameLogic.Interfaces;
using GameLogic.Math;
using GameLogic.ServerCommands;
using GameLogic.WebService.Model;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;
using GameLogic.Tutorial;
using GameLogic.ClientCommands;
using GameLogic.Stats;

namespace GameLogic {
  public class Game {
  #if DEBUG
    public static DebugInfo debugInfo = new DebugInfo();
  #endif

    public static int ServerActorNr = 0;
    public static GameConfigurationSerializer.GameConfiguration gameConfiguration;
    public static Animation.States animationStates;
    public const float UpdateHz = 60;
    public const float UpdateInterval = 1 / UpdateHz;
    public GameState gameState;
    public List<ReservedPlayer> reservedPlayers = new List<ReservedPlayer>();
    public AI.AIManager aiManager;
    public World world;
    public IPlatform platform;
    public static IPlatform staticPlatform;
    public static IStreamFactory streamFactory;
    public ILogger logger = null;
    public static ILogger staticLogger = null;
    public static SplunkLogger splunkLogger = null;
    public IStringSanitizer stringSanitizer;
    public System.Random random;
    public int randomSeed;
    public Tracker statTracker;
    public bool isClient { get; private set; }
    public bool isServer { get { return !isClient; } }
    public CustomMatchLobbyState customMatchLobbyState;
    public PlayerReadyState playerReadyState;
    public PostMatchState postMatchState;
    public Simulation.Memory simulationMemory;
    public DEBUGGameRecorder debugGameRecorder;
    public SpectateRecorder spectateRecorder;

    public string spectateRecordingId;
    public string spectateRecordingFileName { get { return spectateRecordingId.ToString().Split('/').Last(); } }

    public static string mapsDirName = "Maps";

    public const float serverVersion = 0.1f;
    public const int buildNumber = 1;

    private List<uint> entityIdsToRemove = new List<uint>();
		
		private int ownerActorNr = ServerActorNr;

    public Game(ILogger logger, IPlatform platform, IStringSanitizer stringSanitizer, bool isClient = false) {
      logger.Debug("Game spinning up");
      this.logger = logger;
      if (staticLogger == null) {
        staticLogger = logger;
      }

      this.platform = platform;
      if (staticPlatform == null) {
        staticPlatform = platform;
      }
      this.stringSanitizer = stringSanitizer;
      var loadedGameConfiguration = LoadGameConfiguration(platform);


      simulationMemory = new Simulation.Memory(4);

      animationStates = Animation.States.DeserializeFromResource(platform, "AnimationStates.json");
      Animation.ConfigImporter.Import(animationStates, platform, "AnimationConfig.json");

      this.isClient = isClient;
      this.platform.AssignGame(this);
      gameState = CreateGameState();
      gameState.GenerateID();

      debugGameRecorder = new DEBUGGameRecorder ();
      spectateRecorder = new SpectateRecorder ();
      UpdateGameConfiguration (loadedGameConfiguration);

      randomSeed = (int) DateTime.Now.Ticks & 0xFFFF;
      random = new System.Random (randomSeed);

      AttackSystem.Initialize (this);

      gameState.matchType = MatchType.Unranked;
      spectateRecordingId = null;

      aiManager = new AI.AIManager ();

      Reset ();

      if (!isClient) {

        if (gameConfiguration.gameParams.switchDemo) {
          StartMatch (false, true, true);
        } else {
          StartWaitingForConnections();

        }
      }

			statTracker = new Tracker();
    }

		public void SetOwnerActorNr(int actorNr)
		{
			ownerActorNr = actorNr;
		}
		
    public bool IsRecordingRandomSpectateMatch() {
      return IsMatchmakerMatch () && spectateRecordingId != null;
    }

    internal static GameState CreateGameState() {
      var gameState = new GameState ();
      gameState.AddActor (ServerActorNr);

      return gameState;
    }

    bool LoadStaticEntities(string levelPrefix = "NightMap") {
      var loadedStaticEntities = false;
      using (var mapGeometryResource = platform.LoadMapResource(levelPrefix + "-static.json")) {
        if (mapGeometryResource != null) {

          var mapEntities = MapJSONSerializer.Deserialize(mapGeometryResource);
          var entityCount = mapEntities.Length;
          var entityIdx = 0;
          foreach (var mapEntity in mapEntities) {
            entityIdx++;
            Entity staticEntity = null;
            switch (mapEntity.type) {
              case MapJSONSerializer.EntityType.Collider: {
                  staticEntity = AddWallEntity ();
                  break;
                }
              case MapJSONSerializer.EntityType.QueenWall: {
                  staticEntity = AddWallEntity ();
                  staticEntity.interactionLayer = Entity.InteractionLayer.QueenWall;
                  break;
                }
                case MapJSONSerializer.EntityType.QueenDashAdjustZone: {
                          staticEntity = AddWallEntity ();
                          staticEntity.entityType = Entity.EntityType.QueenDashAdjustZone;
                          staticEntity.interactionLayer = Entity.InteractionLayer.None;
                          break;
                       }
            case MapJSONSerializer.EntityType.SnailGate: {
                staticEntity = AddSnailGate(mapEntity);
                break;
              }
            case MapJSONSerializer.EntityType.SnailRope: {
                staticEntity = AddWallEntity();
                staticEntity.entityType = Entity.EntityType.SnailRope;
                staticEntity.interactionLayer = Entity.InteractionLayer.SnailRope;
                break;
              }
            case MapJSONSerializer.EntityType.BaseAlert: {
                staticEntity = AddBaseAlert(mapEntity);
                break;
              }
            case MapJSONSerializer.EntityType.Moon: {
                staticEntity = AddMoon(mapEntity);
                break;
              }
              case MapJSONSerializer.EntityType.SpawnLocationRunner: {
                AddSpawnLocationEntity(mapEntity);
                continue;
              }
            case MapJSONSerializer.EntityType.BerryDepositBase: {
                AddBerryDepositBasePos(mapEntity);
                continue;
              }
            case MapJSONSerializer.EntityType.Warp: {
                // Do nothing
                continue;
              }
            }
            staticEntity.pos = new Vector2(mapEntity.positionX, mapEntity.positionY);

            Simulation.SetEntityDim (this, staticEntity, new Vector2 (mapEntity.dimX, mapEntity.dimY));
            Simulation.SetEntityRadius (this, staticEntity, mapEntity.radius);
            Simulation.SetEntityColliderOffset (this, staticEntity, new Vector2 (mapEntity.colliderOffsetX, mapEntity.colliderOffsetY));
            staticEntity.tag = mapEntity.tag;
            staticEntity.hasFriction = mapEntity.hasFriction;
            staticEntity.teamColor = mapEntity.team;
          }

          platform.Assert(entityIdx == entityCount, "entities loaded != entity length");

          loadedStaticEntities = true;
        } else {
          logger.Warning("Could not load static entities for " + levelPrefix);
        }
      }

      return loadedStaticEntities;
    }

    bool LoadDynamicEntities(string levelPrefix) {
      var loadedDynamicEntities = false;
      using(var mapObjectPlacementResource = platform.LoadMapResource(levelPrefix + "-dynamic.json")) {
        if (mapObjectPlacementResource != null) {
          var dynamicEntities = MapJSONSerializer.Deserialize(mapObjectPlacementResource);
          foreach (var entity in dynamicEntities) {
            Entity dynamicEntity = null;

            switch (entity.type) {
              case MapJSONSerializer.EntityType.Collider: {
                  dynamicEntity = AddDynamicWallEntity ();
                  break;
                }
              case MapJSONSerializer.EntityType.StartGate: {
                  dynamicEntity = AddStartGateEntity ();
                  break;
                }
              case MapJSONSerializer.EntityType.BerryStack: {
                  dynamicEntity = AddBerryStackEntity (entity.rotationInRadians);
                  break;
                }
              case MapJSONSerializer.EntityType.TransformGate: {
                  dynamicEntity = AddTransformGateEntity (entity);
                  break;
                }
              case MapJSONSerializer.EntityType.Snail: {
                  dynamicEntity = AddSnail (entity);
                  break;
                }
              case MapJSONSerializer.EntityType.BerryDeposit: {
                  dynamicEntity = AddBerryDepositEntity (entity.team);
                  break;
                }
              case MapJSONSerializer.EntityType.SpawnLocationQueen: {
                  dynamicEntity = AddQueenSpawnEntity (entity);
                  var spawnLocation = AddSpawnLocationEntity (entity);
                  spawnLocation.entityId = dynamicEntity.id;
                  break;
                }
             	case MapJSONSerializer.EntityType.SpawnLocationRunner:
                // Do nothing
                continue;
            }

            dynamicEntity.pos = new Vector2(entity.positionX, entity.positionY);
            dynamicEntity.rotationInRadians = entity.rotationInRadians;
            dynamicEntity.teamColor = entity.team;
            dynamicEntity.tag = entity.tag;

            Simulation.SetEntityDim (this, dynamicEntity, new Vector2 (entity.dimX, entity.dimY));
            Simulation.SetEntityRadius (this, dynamicEntity, entity.radius);
            Simulation.SetEntityColliderOffset (this, dynamicEntity, new Vector2 (entity.colliderOffsetX, entity.colliderOffsetY));

            if (dynamicEntity.isSnail) {
              var snailHead = gameState.GetEntityReferenceOfType(dynamicEntity, Entity.EntityType.SnailHead);
              Simulation.ChangeLocalPosition(this, dynamicEntity, snailHead, gameConfiguration.snail.headOffset);
            }
          }

          loadedDynamicEntities = true;
        } else {
          logger.Warning("Could not load dynamic entities for " + levelPrefix);
        }
      }
      return loadedDynamicEntities;
    }

    public void ResetForRecording() {
      gameState = CreateGameState ();
      ResetLevel ();
      var loadedGameConfiguration = LoadGameConfiguration(platform);
      UpdateGameConfiguration (loadedGameConfiguration);
    }

    internal void Reset() {
      ResetDelayEnd ();
      ResetTeams ();
      ResetLevel ();
      aiManager.Reset ();
    }

    internal void ResetTeams() {
      if (!isClient) {
        foreach (var team in gameState.teams) {
          team.ResetForNewLevel ();
        }
      }
    }

    internal void ResetLevel() {
      if (!isClient) {
        ResetEntities (staticOnly: false);

        for (var teamIdx = 0; teamIdx < gameState.teams.Length; ++teamIdx) {
          gameState.teams [teamIdx].ResetBerryDeposits ();
        }

      } else {
        ResetEntities (staticOnly: true);
      }

      world = new World ();
    }

    private void ResetEntities(bool staticOnly = false) {
      uint count;
      if (staticOnly) {
        // On the client, all static entities have ids less than the static entity count
        // since those counts are bounded, we can just iterate over the static entities by id
        count = (uint)gameState.staticEntityCount;
      } else {
        count = 500;
      }
      for (uint index = 0; index < count; ++index) {
        var entity = gameState.entities[index];
        entity.entityIndex = index;
        entity._colliderDirty = false;
        entity.inUse = false;
      }
      gameState.staticEntityCount = 0;
      if (!staticOnly) {
        gameState.dynamicEntityCount = 0;
        gameState.gateCount = 0;
      }
    }

    public void LoadLevel(int levelId) {
      var levelToStart = Level.GetLevelById (levelId);
      LoadLevel (levelToStart);
    }

    public void LoadLevel(Level level) {
      var loadedLevel = false;
      if (!isClient) {
        gameState.levelBreak++;
      }

      if (level != null) {
        Reset ();

        gameState.levelId = level.id;

        if (level.playable) {
          loadedLevel = LoadStaticEntities (level.assetName);
          world.CreateWarps (this);

          if (isServer && loadedLevel) {
            loadedLevel = LoadDynamicEntities (level.assetName);

            aiManager.Initialize (this);
          }
        }

        if (loadedLevel) {
          world.BuildWorld (this);
        }
      }
    }

    public Entity AddEntity(int actorNr = 0, int inputID = -1) {
      var entity = gameState.AddEntity (actorNr, inputID);
      entity.interactionLayer = Entity.InteractionLayer.None;
      world.MarkEntityDirty(entity);

      return entity;
    }

    internal void BackfillPlayerConnections() {
      
      if (IsMatchmakerMatch()) {
        platform.AcceptPlayerConnections ();
      }
    }

    internal void CancelBackfillPlayerConnections() {
      if (IsMatchmakerMatch()) {
        platform.DisallowPlayerConnections ();
      }
    }

    internal Entity AddBerryEntity() {
      var entity = AddEntity();
      entity.entityType = Entity.EntityType.Berry;
      entity.collides = true;
      entity.colliderVolume.type = Entity.ColliderVolumeType.Circle;
      entity.interactionLayer = Entity.InteractionLayer.Berry;
      Simulation.SetEntityRadius (this, entity, 0.22f);
      entity.mass = 0.001f;

      return entity;
    }

    internal Entity AddDustEntity(Entity entity, int animationState) {

      Entity dustEntity = null;

      if (gameState.serverTime >= entity.serverTimeTillNextDust && gameState.gameMode == GameState.GameMode.Match) {
        dustEntity = AddEntity();
        dustEntity.entityType = Entity.EntityType.Dust;
        dustEntity.collides = false;
        Simulation.ChangeEntityPosition(this, dustEntity, entity.pos, true);
        dustEntity.animationData[0].animationCurrentTime = 0;
        dustEntity.animationData[0].animatorType = Animation.AnimatorType.Dust;
        dustEntity.animationData[0].animationState = animationState;

        dustEntity.facingRight = entity.facingRight;
        entity.serverTimeTillNextDust = gameState.serverTime + gameConfiguration.animationParams.runner.dustThrottle;

        RemoveEntityAfterSeconds(dustEntity, Animation.DustAnimator.configMap[animationState].duration + serverVersion);
      }
      return dustEntity;
    }

    internal Entity AddDeathAnimationEntity(Entity.EntityType type, Vector2 pos, Team.Color teamColor) {
      var deathAnimationEntity = AddEntity ();
      deathAnimationEntity.entityType = type;
      deathAnimationEntity.collides = false;
      Simulation.ChangeEntityPosition (this, deathAnimationEntity, pos, true);
      deathAnimationEntity.teamColor = teamColor;
      deathAnimationEntity.serverTimeToRemove = gameState.serverTime + 2;

      return deathAnimationEntity;
    }

    internal Entity AddTransformGateEntity(MapJSONSerializer.Entity entity) {
      var transformGateEntity = AddEntity ();
      transformGateEntity.entityType = Entity.EntityType.TransformGate;
      transformGateEntity.collides = true;
      transformGateEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      transformGateEntity.interactionLayer = Entity.InteractionLayer.NeutralTransformGate;
      transformGateEntity.mass = 0.001f;

      transformGateEntity.animationData [0].Initialize (Animation.AnimatorType.TransformGate, animationStates.idle);

      var transformGate = new TransformGate (transformGateEntity.id, upgrades: entity.upgrades);
      gameState.gates [gameState.gateCount] = transformGate;

      transformGateEntity.animationData [1].Initialize (animatorType : Animation.TransformGateAnimator.AnimatorTypeForUpgrade (transformGate.upgrades [0]), animationState : animationStates.idle);
      Animation.AnimatorType animationSlot2;
      if (transformGate.upgrades [0].type == transformGate.upgrades [1].type) {
        animationSlot2 = Animation.AnimatorType.TransformGateNoUpgrade;
      } else {
        animationSlot2 = Animation.TransformGateAnimator.AnimatorTypeForUpgrade (transformGate.upgrades [1]);
      }
      transformGateEntity.animationData[2].Initialize(animatorType: animationSlot2, animationState: animationStates.idle);

      gameState.gateCount++;
      return transformGateEntity;
    }

    internal Entity AddSnail(MapJSONSerializer.Entity entity) {
      var snailEntity = AddEntity();
      snailEntity.entityType = Entity.EntityType.Snail;
      snailEntity.collides = true;
      snailEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      snailEntity.mass = 100f;
      snailEntity.interactionLayer = Entity.InteractionLayer.Snail;
      snailEntity.isGrounded = true;

      var animationData = snailEntity.animationData[0];
      animationData.animationState = animationStates.idle;
      animationData.animatorType = Animation.AnimatorType.Snail;

      var snailHeadEntity = AddEntity();
      snailHeadEntity.entityType = Entity.EntityType.SnailHead;
      snailHeadEntity.collides = true;
      snailHeadEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      snailHeadEntity.isTraceableChild = true;
      Simulation.SetEntityDim(this, snailHeadEntity, gameConfiguration.snail.headDim);

      AddChildToEntity(snailEntity, snailHeadEntity);

      for (var staticEntityIdx = 0; staticEntityIdx < gameState.staticEntityCount; ++staticEntityIdx) {
        var staticEntity = gameState.entities[staticEntityIdx];
        if (staticEntity.isSnailGate && staticEntity.entityReferenceIds[0] == entity.entityID) {
          staticEntity.entityReferenceIds[0] = snailEntity.id;
        }
      }

      return snailEntity;
    }

    internal Entity AddSnailGate(MapJSONSerializer.Entity entity) {
      var snailGateEntity = gameState.AddStaticEntity();
      snailGateEntity.entityType = Entity.EntityType.SnailGate;
      snailGateEntity.collides = true;
      snailGateEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      snailGateEntity.interactionLayer = Entity.InteractionLayer.SnailGate;
      snailGateEntity.mass = 0.001f;

      snailGateEntity.AddEntityReferenceId((uint)entity.entityReference);

      return snailGateEntity;
    }

    internal Entity AddMoon(MapJSONSerializer.Entity entity) {
      var moonEntity = gameState.AddStaticEntity ();
      moonEntity.entityType = Entity.EntityType.Moon;
      moonEntity.collides = false;
      moonEntity.colliderVolume.type = Entity.ColliderVolumeType.Circle;

      return moonEntity;
    }

    internal Entity AddBaseAlert(MapJSONSerializer.Entity entity) {
      var baseAlertEntity = gameState.AddStaticEntity();
      baseAlertEntity.entityType = Entity.EntityType.BaseAlert;
      baseAlertEntity.collides = false;
      baseAlertEntity.interactionLayer = Entity.InteractionLayer.None;

      return baseAlertEntity;
    }

    internal Entity AddAttackVolumeEntity(Entity parent) {
      platform.Assert(parent != null, "parent == null");

      var attackVolumeEntity = AddEntity(parent.actorNr);

      attackVolumeEntity.entityType = Entity.EntityType.AttackVolume;
      attackVolumeEntity.interactionLayer = parent.teamColor == Team.Red ? Entity.InteractionLayer.GoldHurtBox : Entity.InteractionLayer.BlueHurtBox;
      attackVolumeEntity.isPlayerControlled = true;
      attackVolumeEntity.ignoresParentCollisions = true;
      attackVolumeEntity.collides = false;
      attackVolumeEntity.canDeflect = false;
      attackVolumeEntity.mass = 50.0f;
      attackVolumeEntity.noSerialize = true;
      attackVolumeEntity.colliderVolume.type = Entity.ColliderVolumeType.Circle;
      Simulation.SetEntityRadius(this, attackVolumeEntity, 1.0f);

      AddChildToEntity(parent, attackVolumeEntity);

      return attackVolumeEntity;
    }

    internal Entity AddHitBoxEntity(Entity owner, Vector2 hitBoxDim, Vector2 hitBoxColliderOffset) {
      var hitBoxEntity = AddEntity(owner.actorNr);

      hitBoxEntity.entityType = Entity.EntityType.HitBox;
      hitBoxEntity.collides = true;
      hitBoxEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      hitBoxEntity.isPlayerControlled = true;
      hitBoxEntity.ignoresParentCollisions = true;
      hitBoxEntity.isTraceableChild = true;
      hitBoxEntity.noSerialize = true;
      hitBoxEntity.interactionLayer = owner.teamColor == Team.Red ? Entity.InteractionLayer.GoldHitBox : Entity.InteractionLayer.BlueHitBox;

      Simulation.SetEntityDim(this, hitBoxEntity, hitBoxDim);
      Simulation.ChangeLocalPosition(this, owner, hitBoxEntity, hitBoxColliderOffset);

      AddChildToEntity(owner, hitBoxEntity);

      return hitBoxEntity;
    }

    internal Entity AddGlanceEvent(Vector2 pos, float rotationInRadians, Entity.GlanceType type) {
      var glanceEvent = AddEntity ();
      glanceEvent.entityType = Entity.EntityType.GlanceEvent;
      glanceEvent.glanceType = type;
      RemoveEntityAfterSeconds (glanceEvent, 0.25f);

      glanceEvent.rotationInRadians = rotationInRadians;

      Simulation.ChangeEntityPosition (this, glanceEvent, pos, true);

      return glanceEvent;
    }

    internal Entity AddHeadBounceEvent() {
      var headBounceEvent = AddEntity ();
      headBounceEvent.entityType = Entity.EntityType.HeadBounceEvent;
      RemoveEntityAfterSeconds (headBounceEvent, 0.25f);

      return headBounceEvent;
    }

    internal void AddChildToEntity(Entity parent, Entity child) {
      parent.AddEntityReferenceId (child.id);
      child.AddEntityReferenceId (parent.id);
    }

    public Actor GetEntityActor(Entity entity) {
      Actor actor = null;
      if (entity.isPlayerControlled) {
        
        if (entity.actorNr != ServerActorNr) {
          actor = gameState.GetActor (entity.actorNr);
        } else {
          var parent = GetParent (entity);
          if (parent != null) {
            actor = gameState.GetActor (parent.actorNr);
          }
        }
      } else {
        actor = GetServerActor ();
      }

      return actor;
    }

    public Entity GetHitBox(Entity parent, int index = 0) {
      return gameState.GetEntityReferenceOfType (parent, Entity.EntityType.HitBox, index);
    }

    public Entity GetAttackVolumeEntity(Entity parent) {
      return gameState.GetEntityReferenceOfType (parent, Entity.EntityType.AttackVolume);
    }

    public Entity GetRelatedWarp(Entity parent) {
      return gameState.GetEntityReferenceOfType (parent, Entity.EntityType.Warp);
    }

    internal void ChangeEntityPosition(Entity entity, Vector2 pos) {
      Simulation.ChangeEntityPosition (this, entity, pos);
    }

    internal void ChangeLocalPosition(Entity parent, Entity child, Vector2 localPos, bool setPositionEvenIfWarpTraversal) {
      Simulation.ChangeLocalPosition (this, parent, child, localPos, setPositionEvenIfWarpTraversal);
    }

    internal void GroundEntity(Entity entity, Vector2 pos) {
      Simulation.GroundEntity (this, entity, pos);
    }

    internal void SafePlaceEntity(Entity entity, Vector2 pos) {
      Simulation.SafePlaceEntity (this, entity, pos);
    }

    public Entity GetParent(Entity entity) {
      Entity parent = null;
      if (entity.entityReferenceCount > 0) {
        parent = gameState.GetEntityByEntityID (entity.entityReferenceIds [0]);
      }

      return parent;
    }

    bool ShouldRemoveReferencedEntity(Entity entity, Entity entityReference) {
      bool shouldRemoveReference = false;
      if (entityReference.isAttackVolume || entityReference.isHitBox) {
        // destroy entityReference if it references entity
        for (var idx = 0; idx < entityReference.entityReferenceCount; ++idx) {
          if (entityReference.entityReferenceIds [idx] == entity.id) {
            shouldRemoveReference = true;
            break;
          }
        }
      }

      return shouldRemoveReference;
    }

    public Entity GetAttackVolume(Entity entity, int index = 0) {
      var attackVolume = gameState.GetEntityReferenceOfType (entity, Entity.EntityType.AttackVolume, index);
      return attackVolume;
    }

    internal Entity AddPlayerEntity(int actorNr, int inputID, Team.Color team) {
      var playerEntity = AddEntity(actorNr, inputID);
      playerEntity.collides = true;
      playerEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      playerEntity.canDeflect = true;
      playerEntity.canDie = true;

      playerEntity.teamColor = team;
      AddAttackVolumeEntity(playerEntity);
      AddAttackVolumeEntity(playerEntity);
      AddAttackVolumeEntity(playerEntity);
      AddAttackVolumeEntity(playerEntity);

      AddHitBoxEntity(playerEntity, Vector2.zero, Vector2.zero);
      AddHitBoxEntity (playerEntity, Vector2.zero, Vector2.zero);
      AddHitBoxEntity (playerEntity, Vector2.zero, Vector2.zero);
      AddHitBoxEntity (playerEntity, Vector2.zero, Vector2.zero);


      if (gameState.gameMode == GameState.GameMode.Match || gameState.gameMode == GameState.GameMode.Tutorial) {
        statTracker.AddPlayer (this, actorNr, inputID, team);
      }

      return playerEntity;
    }

    internal Entity AddRunnerEntity(int actorNr, int inputID, Team.Color teamColor) {
      var runnerEntity = AddPlayerEntity(actorNr, inputID, teamColor);

      runnerEntity.entityType = Entity.EntityType.Runner;
      runnerEntity.AssignPlayerInteractionLayer ();
      Simulation.SetEntityDim(this, runnerEntity, RunnerBrain.dim);
      Simulation.SetEntityColliderOffset (this, runnerEntity, RunnerBrain.colliderOffset);
      runnerEntity.mass = 100f;
      AttackSystem.ChangeAttackType(this, runnerEntity, RunnerBrain.attackType);
      Animation.RunnerAnimator.UpdateAnimatorType(this, runnerEntity, runnerEntity.animationData[0]);

      return runnerEntity;
    }

    internal Entity AddQueenEntity(int actorNr, int inputID, Team.Color teamColor) {
      var queenEntity = AddPlayerEntity (actorNr, inputID, teamColor);

      queenEntity.entityType = Entity.EntityType.Queen;
      queenEntity.AssignPlayerInteractionLayer ();
      Simulation.SetEntityDim(this, queenEntity, QueenBrain.dim);
      Simulation.SetEntityColliderOffset (this, queenEntity, QueenBrain.colliderOffset);
      queenEntity.mass = 100f;
      AttackSystem.ChangeAttackType(this, queenEntity, QueenBrain.attackType);
      Animation.QueenAnimator.UpdateAnimatorType(this, queenEntity, queenEntity.animationData[0]);

      return queenEntity;
    }

    internal Entity AddWarriorEntity(int actorNr, int inputID, Team.Color teamColor, Upgrade.Type upgradeType) {
      var warriorEntity = AddPlayerEntity(actorNr, inputID, teamColor);

      warriorEntity.entityType = Entity.EntityType.Warrior;
      warriorEntity.AssignPlayerInteractionLayer ();
      Simulation.SetEntityDim(this, warriorEntity, WarriorBrain.dim);
      Simulation.SetEntityColliderOffset (this, warriorEntity, WarriorBrain.colliderOffset);
      warriorEntity.mass = 100f;

      // Assign the attack type for the given upgrade.
      AttackSystem.ChangeAttackType(this, warriorEntity,  Attack.AttackTypeForUpgrade(upgradeType));

      return warriorEntity;
    }

    void SetupWallEntity(Entity entity) {
      entity.entityType = Entity.EntityType.Wall;
      entity.interactionLayer = Entity.InteractionLayer.Wall;
      entity.collides = true;
      entity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      entity.canDeflect = true;
    }

    internal Entity AddWallEntity() {
      var wallEntity = gameState.AddStaticEntity();
      SetupWallEntity(wallEntity);

      return wallEntity;
    }

    internal Entity AddDynamicWallEntity() {
      var wallEntity = AddEntity();
      SetupWallEntity(wallEntity);

      return wallEntity;
    }

    internal Entity AddStartGateEntity() {
      var startGateEntity = AddDynamicWallEntity();
      startGateEntity.entityType = Entity.EntityType.StartGate;
      return startGateEntity;
    }

    internal Entity AddQueenSpawnEntity(MapJSONSerializer.Entity mapEntity) {
      var queenSpawnEntity = AddEntity();
      queenSpawnEntity.entityType = Entity.EntityType.QueenSpawn;
      queenSpawnEntity.collides = false;
      queenSpawnEntity.canDeflect = false;
      queenSpawnEntity.isOccupied = false;

      queenSpawnEntity.animationData[0].animatorType = Animation.AnimatorType.QueenSpawn;

      return queenSpawnEntity;
    }

    internal Entity AddBerryDepositEntity(Team.Color teamColor) {
      var berryDepositEntity = AddEntity();
      berryDepositEntity.entityType = Entity.EntityType.BerryDeposit;
      berryDepositEntity.collides = true;
      berryDepositEntity.colliderVolume.type = Entity.ColliderVolumeType.Circle;
      berryDepositEntity.canDeflect = false;
      berryDepositEntity.mass = 0.001f;
      berryDepositEntity.teamColor = teamColor;
      berryDepositEntity.interactionLayer = teamColor == Team.Red ? Entity.InteractionLayer.GoldBerryDeposit : Entity.InteractionLayer.BlueBerryDeposit;

      var team = gameState.teams [teamColor.Index()];
      team.AddBerryDepositID(berryDepositEntity.id);

      return berryDepositEntity;
    }

    internal Entity AddBerryStackEntity(float rotationInRadians) {
      var berryStackEntity = AddEntity();
      berryStackEntity.entityType = Entity.EntityType.BerryStack;
      berryStackEntity.interactionLayer = Entity.InteractionLayer.BerryStack;
      berryStackEntity.collides = true;
      berryStackEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      berryStackEntity.canDeflect = false;
      berryStackEntity.berryCount = 6;

      if (rotationInRadians == 0) {
        berryStackEntity.animationData [0].animatorType = Animation.AnimatorType.BerryStack;
      } else {
        berryStackEntity.animationData [0].animatorType = Animation.AnimatorType.UpsideDownBerryStack;
      }

      berryStackEntity.mass = 0.001f;

      var respawnTime = Entity.RespawnTime (Entity.EntityType.BerryStack);
      if (gameState.serverTimeToStartGame > respawnTime) {
        berryStackEntity.startSpawnTime = gameState.serverTimeToStartGame - respawnTime + gameConfiguration.animationParams.berrySpawnDelay;
        berryStackEntity.respawnTime = gameState.serverTimeToStartGame + gameConfiguration.animationParams.berrySpawnDelay;
      } else {
        berryStackEntity.startSpawnTime = 0;
        berryStackEntity.respawnTime = 0;
      }

      return berryStackEntity;
    }

    void AddBerryDepositBasePos(MapJSONSerializer.Entity entity) {
      var team = gameState.teams [entity.team.Index()];
      team.basePos = new Vector2 (entity.positionX, entity.positionY);
    }

    internal SpawnLocation AddSpawnLocationEntity(MapJSONSerializer.Entity mapEntity) {
      var team = gameState.teams [mapEntity.team.Index ()];

      var spawnLocation = new SpawnLocation ();
      spawnLocation.pos = new Vector2 (mapEntity.positionX, mapEntity.positionY);
      spawnLocation.order = mapEntity.order;
      spawnLocation.ai = mapEntity.ai;
      spawnLocation.aiObjective = mapEntity.aiObjective;
      if (spawnLocation.ai) {
        platform.Assert (spawnLocation.aiObjective != AIObjective.Type.None, "AI spawn locations require an objective");
      }
      spawnLocation.teamColor = mapEntity.team;

      if (mapEntity.type == MapJSONSerializer.EntityType.SpawnLocationQueen) {
        team.queenSpawnLocations.Add (spawnLocation);
      } else {
        team.runnerSpawnLocations.Add (spawnLocation);
      }

      return spawnLocation;
    }

    internal Entity AddWarpEntity() {
      var warpEntity = AddWallEntity ();
      warpEntity.entityType = Entity.EntityType.Warp;
      warpEntity.interactionLayer = Entity.InteractionLayer.None;
      warpEntity.collides = true;
      warpEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      warpEntity.canDeflect = false;
      warpEntity.mass = 0.001f;

      return warpEntity;
    }

    internal Entity AddLaserShotEntity(Entity shooter) {

      var laserShotEntity = AddEntity();
      laserShotEntity.entityType = Entity.EntityType.LaserShot;
      laserShotEntity.interactionLayer = shooter.teamColor == Team.Red ? Entity.InteractionLayer.GoldLaserShot : Entity.InteractionLayer.BlueLaserShot;
      laserShotEntity.collides = true;
      laserShotEntity.canDie = true;
      laserShotEntity.colliderVolume.type = Entity.ColliderVolumeType.Box;
      laserShotEntity.canDeflect = false;
      laserShotEntity.mass = 0.0f;
      laserShotEntity.teamColor = shooter.teamColor;
      laserShotEntity.facingRight = shooter.facingRight;
      laserShotEntity.AddEntityReferenceId (shooter.id);
      shooter.AddEntityReferenceId (laserShotEntity.id);

      var muzzleFlashEntity = AddEntity();
      muzzleFlashEntity.entityType = Entity.EntityType.LaserMuzzleFlash;
      RemoveEntityAfterSeconds(muzzleFlashEntity, Animation.LaserMuzzleFlashAnimator.configMap[animationStates.initial].duration + serverVersion);
      muzzleFlashEntity.teamColor = shooter.teamColor;
      muzzleFlashEntity.collides = false;
      muzzleFlashEntity.serverTimeToRemove = gameState.serverTime + Animation.LaserMuzzleFlashAnimator.configMap[animationStates.initial].duration + serverVersion;

      var laserVisualizionEntity = AddEntity();
      laserVisualizionEntity.entityType = Entity.EntityType.LaserShotViz;
      laserVisualizionEntity.collides = false;

      AddChildToEntity(laserShotEntity, laserVisualizionEntity);

      muzzleFlashEntity.facingRight = shooter.facingRight;

      Simulation.ChangeEntityPosition(this, muzzleFlashEntity, shooter.attackOrigin, true);

      return laserShotEntity;
    }

    public void ChangeEntityType(Entity entity, Entity.EntityType entityType, Attack.Type attackType = Attack.Type.None) {
      
      if (entity.entityType != entityType || entity.attackType != attackType) {
        for (var i = 0; i < entity.animationData.Length; ++i) {
          entity.animationData[i].Initialize(Animation.AnimatorType.None, -1639184457);
        }

        var oldRect = entity.colliderRect;
        entity.entityType = entityType;
        entity.dashTime = 0;
        entity.glanceTime = 0;
        entity.isDashing = false;
        entity.isHoldingBerry = false;

        entity.AssignPlayerInteractionLayer ();

        BrainHelpers.UpdatePlayerCollider(this, entity, false);
        var newRect = entity.colliderRect;
        var adjustedPosition = entity.pos; 

        adjustedPosition.y += oldRect.min.y - newRect.min.y;
        Simulation.ChangeEntityPosition (this, entity, adjustedPosition, true);

        AttackSystem.ChangeAttackType(this, entity, attackType);
      }
    }

    public static Actor GetServerActor(GameState gameState) {
      return gameState.GetActor (ServerActorNr);
    }

    public Actor GetServerActor() {
      return GetServerActor (gameState);
    }

    internal void RemoveEntity(uint id, bool now = false) {
      var entity = gameState.GetEntityByEntityID(id);
      RemoveEntity(entity, now);
    }

    internal void RemoveEntity(Entity entity, bool now = false) {
      if (entity != null) {
        var gameMode = gameState.gameMode;
        switch (gameMode) {
          case GameState.GameMode.Match: {
              MatchGameMode.RemoveEntity (this, entity.id);
              break;
            }
        }

        while (entity.entityReferenceCount > 0) {
          var referencedEntity = gameState.GetEntityByEntityID (entity.entityReferenceIds [0]);

          if (ShouldRemoveReferencedEntity(entity, referencedEntity)) {
            RemoveEntity (referencedEntity.id);
          }

          entity.RemoveEntityReferenceId (referencedEntity.id);
          referencedEntity.RemoveEntityReferenceId (entity.id);
        }

        if (entity.isAIControlled) {
          aiManager.RemoveAIEntity (entity);
        }

        world.RemoveEntity (entity.id);
        gameState.RemoveEntity (entity.id);
      }
    }

    internal void RemoveEntitiesMarkedRemove() {
      foreach (var entityID in entityIdsToRemove) {
        gameState.RemoveEntity(entityID);
      }

      entityIdsToRemove.Clear();
    }

    public void ProcessCommands(Dictionary<int, List<List<ServerCommand>>> serverCommandsBySender) {
      foreach(var commandsBySendingActor in serverCommandsBySender) {
        var actorNr = commandsBySendingActor.Key;
        var commandPacketsForActor = commandsBySendingActor.Value;
        foreach (var commandsForActor in commandPacketsForActor) {
          ReceiveCommandsForActor (commandsForActor, actorNr);
        }
      }
    }

    public void ReceiveCommandsForActor(List<ServerCommand> commands, int actorNr) {
      if (debugGameRecorder.isRecording) {
        debugGameRecorder.RecordInput (this, commands, actorNr);
      } else if (debugGameRecorder.isPlaying) {
        // only process DEBUG commands
        for (var idx = 0; idx < commands.Count; ++idx) {
          if (commands [idx].type != ServerCommand.Type.DEBUGRecording) {
            commands.RemoveAt (idx--);
          }
        }
      }

      ProcessCommands (commands, actorNr);
    }

    public void ProcessCommands(List<ServerCommand> commands, int actorNr) {
      if (commands.Count > 0) {
        var actor = gameState.GetActor (actorNr);

        if (actor == null) {
          actor = gameState.AddActor (actorNr);
        }

        for (var i = 0; i < commands.Count; ++i) {
          var command = commands [i];
          ProcessServerCommand (command, actor);
        }

        actor.processingSimTick = 0;
      }
    }

    public void ProcessServerCommand(ServerCommand command, Actor actor) {
      switch (command.type) {
        case ServerCommand.Type.InputCommand: {
            var inputCommand = (InputCommand)command.command;
            if (inputCommand.clientSimTick > actor.simTick) {
              actor.processingSimTick = inputCommand.clientSimTick;
            }

            var player = gameState.GetPlayer(actor.actorNr, inputCommand.inputID);
            if (player != null) {
              player.lastInputCommandServerTime = gameState.totalTime;
            }

            ProcessCurrentFrameInputCommand(inputCommand, actor);
            break;
          }
        // process out of band commands
        case ServerCommand.Type.TeamSelectionCommand: {
            ProcessTeamSelectionCommand ((TeamSelectionCommand)command.command, actor);
            break;
          }
        case ServerCommand.Type.PromoteQueen: {
            ProcessPromoteQueenCommand ((PromoteQueenCommand)command.command);
            break;
          }
        case ServerCommand.Type.PromoteBlackTeam: {
            ProcessPromoteBlackTeamCommand ((PromoteBlackTeamCommand)command.command);
            break;
          }
        case ServerCommand.Type.EndMatch: {
            ProcessEndMatchCommand(actor.actorNr);
            break;
          }
        case ServerCommand.Type.ClientLoaded: {
            PlayerReadyUtility.ActorReady (this, actor.actorNr, true);

            break;
          }
        case ServerCommand.Type.StartTutorial: {
            ProcessStartTutorialCommand ((StartTutorialCommand)command.command);
            break;
          }
        case ServerCommand.Type.StartRoleSelect: {
            StartRoleSelect ();
            break;
          }
        case ServerCommand.Type.DEBUGSelectLevelCommand: {
            ProcessDEBUGSelectLevelCommand ((DEBUGSelectLevelCommand)command.command);

            break;
          }
        case ServerCommand.Type.DEBUGUpdateGameConfiguration: {
            ProcessDEBUGUpdateGameConfigurationCommand ((byte[])command.command);
            break;
          }
        case ServerCommand.Type.DEBUGUpdateAnimationConfig: {
            ProcessDEBUGUpdateAnimationConfig((byte[])command.command);
            break;
          }
        case ServerCommand.Type.DEBUGLoadPostMatchData: {
            ProcessDEBUGLoadPostMatchData((byte[])command.command);
            break;
          }
        case ServerCommand.Type.DEBUGRecording: {
            ProcessDEBUGRecordingCommand ((DEBUGRecordingCommand)command.command);
            break;
          }
        case ServerCommand.Type.SpectateCommand: {
            ProcessSpectateCommand ((SpectateCommand)command.command);
            break;
          }
        case ServerCommand.Type.StartCustomMatch: {
            SetMatchType (MatchType.Custom);
            break;
          }
        case ServerCommand.Type.DEBUGPause: {
            gameState.paused = !gameState.paused;
            break;
          }
        case ServerCommand.Type.DEBUGSwitchTeam: {
            ProcessDEBUGSwitchTeamCommand ((DEBUGSwitchTeamCommand)command.command);
            break;
          }
        case ServerCommand.Type.DEBUGSwapUpgrades: {
            ProcessDEBUGSwapUpgradesCommand ((DEBUGSwapUpgradesCommand)command.command);
            break;
          }
        case ServerCommand.Type.DEBUGEnableAudio: {
            gameState.audioEnabled = true;
            break;
          }
        case ServerCommand.Type.DEBUGDisableAudio: {
            gameState.audioEnabled = false;
            break;
          }
        case ServerCommand.Type.DEBUGReadyAll: {
            gameState.audioEnabled = false;
            for (var i = 0; i < gameState.playerCount; ++i) {
              if (gameState.players [i].team != Team.Color.Spectator) {
                gameState.players [i].ready = true;
              }
            }
            break;
          }
        case ServerCommand.Type.NonVerbalCommunication: {
            ProcessNonVervalCommunicationCommand ((NonVerbalCommunicationCommand)command.command, actor);
            break;
          }
        case ServerCommand.Type.WaitForRecording: {
            ProcessWaitForRecordingCommand ();
            break;
          }
        case ServerCommand.Type.LeaveMatch: {
            logger.Debug ("---- RECEIVED LEAVE MATCH COMMAND ----");
            ProcessLeaveMatchCommand (actor.actorNr);
            break;
          }
        // process commands by game mode
        default: {
            switch (gameState.gameMode) {
              case GameState.GameMode.PostMatch: {
                  PostMatchGameMode.ProcessServerCommand (this, command, actor);
                  break;
                }
              case GameState.GameMode.RoleSelect: {
                  RoleSelectGameMode.ProcessServerCommand (this, command, actor);
                  break;
                }
              case GameState.GameMode.SkinSelection: {
                  SkinSelectionGameMode.ProcessServerCommand (this, command, actor);
                  break;
                }
              case GameState.GameMode.CustomMatchLobby: {
                  CustomMatchLobbyGameMode.ProcessServerCommand (this, command, actor);
                  break;
                }
            }
            break;
          }
      }
    }

    void ProcessLeaveMatchCommand(int actorNr) {
      platform.ActorQuitMatch (actorNr);
    }

    public void ProcessClientCommand(ClientCommand command) {
      switch (command.type) {
        case ClientCommand.Type.UpdateGameConfiguration: {
            var updatedGameParameters = GameConfigurationSerializer.DeserializeFromBytes((byte[])command.command);
            UpdateGameConfiguration (updatedGameParameters);
            break;
          }
        case ClientCommand.Type.UpdateAnimationConfig: {
            Animation.ConfigImporter.ImportFromByes (animationStates, (byte[])command.command);
            break;
          }
        case ClientCommand.Type.CustomMatchLobbyState: {
            customMatchLobbyState = JsonSerializer.DeserializeFromBytes<CustomMatchLobbyState> ((byte[])command.command);
            break;
          }
        default: {
            platform.Assert (false, "received a command we should not have");
            break;
          }
      }
    }

    public void Tick(float dT) {
      ClearObjectPools();
      VerifyObjectPools();

      var mayRecord = true;
      if (debugGameRecorder.isPlaying && debugGameRecorder.Play (this)) {
        mayRecord = false;
      }

      if (ShouldBackfillPlayerConnections ()) {
        BackfillPlayerConnections ();
      } else {
        CancelBackfillPlayerConnections ();
      }

      if (mayRecord) {
        if (!debugGameRecorder.isPlaying) {
          aiManager.Update (this, dT);
        }

        statTracker.UpdatePlayerPings (this);

        var actor = this.GetServerActor ();
        actor.simTick++;

        if (!gameState.paused) {
          gameState.serverTime += dT;
        }

        gameState.totalTime += dT;


        switch (gameState.gameMode) {
          case GameState.GameMode.TeamSelectionGallery: {
              TeamSelectionGalleryGameMode.Tick (this, dT);
              break;
            }
          case GameState.GameMode.SkinSelection: {
              SkinSelectionGameMode.Tick (this, dT);
              break;
            }
          case GameState.GameMode.Match:
          case GameState.GameMode.Tutorial: {
              MatchGameMode.Tick (this, dT);
              break;
            }
          case GameState.GameMode.NextLevel: {
              NextLevelGameMode.Tick (this, dT);
              break;
            }
          case GameState.GameMode.PostMatch: {
              PostMatchGameMode.Tick (this, dT);
              break;
            }
          case GameState.GameMode.RoleSelect: {
              RoleSelectGameMode.Tick (this, dT);
              break;
            }
          case GameState.GameMode.SpectateRandomLoading: {
              break;
            }
          case GameState.GameMode.WaitingForConnections: {
              if (IsMatchmakerMatch ()) {
                var connectionsComplete = false;

                if (gameState.matchType == MatchType.Ranked) {
                  if (TeamsAreFull ()) {
                    connectionsComplete = true;
                  }
                } else {
                  connectionsComplete = true;
                }

                if (AllPlayersConnected () && connectionsComplete) {
                  AssignQueens ();
                  StartGameForMatchType ();
                }
              } else {
                StartGameForMatchType ();
              }
              break;
            }
          case GameState.GameMode.WaitingForRankedScoreUpdate: {
              break;
            }
          case GameState.GameMode.CustomMatchLobby: {
              CustomMatchLobbyGameMode.Tick (this, dT);
              break;
            }
          default: {
              break;
            }
        }

        RemoveEntitiesMarkedRemove ();
      }

      if (debugGameRecorder.isRecording) {
        debugGameRecorder.Record (this);
      }
    }

    public void StartMatchGameMode() {
      MatchGameModeSetup();
      MatchGameMode.Start (this);
    }

    private void InternalMatchSetup(GameState.GameMode gameMode, int countDownTime) {
      gameState.gameMode = gameMode;
      gameState.serverTimeToStartGame = gameState.serverTime + countDownTime;
      gameState.startGameCountdown = countDownTime;
    }

    internal void MatchGameModeSetup() {
      InternalMatchSetup (GameState.GameMode.Match, gameConfiguration.gameParams.gameCountdownTime);
    }

    public void StartTutorialGameMode() {
      InternalMatchSetup (GameState.GameMode.Tutorial, gameConfiguration.gameParams.tutorialGameCountdownTime);
      MatchGameMode.Start (this);
    }

    public void GetClientCommands(List<ClientCommand> clientCommands) {
      clientCommands.Clear ();
      clientCommands.AddRange (gameState.clientCommands);
    }

    public void ClearClientCommands() {
      gameState.clientCommands.Clear();
    }

    public void SaveInputCommand(InputCommand command, Actor actor, Player player) {
      if (player == null) {
        player = gameState.GetPlayer (actor.actorNr, command.inputID);
      }

      if (player != null) {
        player.AddInputCommandToInputBuffer(command, gameState.totalTime);
      }
    }

    public void ProcessCurrentFrameInputCommand(InputCommand command, Actor actor) {
      if (command.clientSimTick == actor.processingSimTick) {
        var inputFrame = new ClientInputFrame ();
        inputFrame.currentInputCommand = command;
        inputFrame.simulateChildren = true;

        ProcessInputCommand(inputFrame, actor);

      }
    }

    public void ProcessInputCommand(ClientInputFrame inputFrame, Actor actor) {
      ClearObjectPools();

      var command = inputFrame.currentInputCommand;
      var player = gameState.GetPlayer(actor.actorNr, command.inputID);

      if (player != null) {
        SaveInputCommand(command, actor, player);

        if (actor.actorNr != ServerActorNr) {
          if (command.clientSimTick != 0) {
            actor.simTick = command.clientSimTick;
          }

           if (command.serverSimTick != 0) {
          actor.serverSimTick = command.serverSimTick;
           }

        }

        inputFrame.currentInputCommand = player.GetInputCommandForSimTick(actor.simTick);
        inputFrame.lastInputCommand = player.GetInputCommandForSimTick(actor.simTick - 1);

        if (!gameState.paused) {
          var primaryEntity = gameState.GetEntityByActorNr(actor.actorNr, command.inputID);
          if (primaryEntity != null) {
            PlayerThink(inputFrame, primaryEntity);
          }
        }

        if (player != null) {
          switch (gameState.gameMode) {
            case GameState.GameMode.TeamSelectionGallery: {
                TeamSelectionGalleryGameMode.ProcessInputCommand (this, command, actor);
                break;
              }
            case GameState.GameMode.SkinSelection: {
                SkinSelectionGameMode.ProcessInputCommand (this, command, actor);
                break;
              }
            case GameState.GameMode.Match: {
                MatchGameMode.ProcessInputCommand (this, actor, command);
                break;
              }
            case GameState.GameMode.PostMatch: {
                PostMatchGameMode.ProcessInputCommand (this, actor, command);
                break;
              }
          }
        }
      }
    }

    internal bool AllPlayersConnected() {
      bool allPlayersConnected = false;
      if (IsMatchmakerMatch ()) {
        if (reservedPlayers != null) {
          if (gameState.NumberOfPlayers() >= reservedPlayers.Count) {
            allPlayersConnected = true;
          }
        }
      } else {
        allPlayersConnected = true;
      }

      return allPlayersConnected;
    }

    internal bool MinimumPlayersConnected() {
      var result = gameState.NumberOfPlayers() >= 4;
      return result;
    }

    internal bool TeamsAreEven() {
      var areEven = false;
      var blueTeamCount = gameState.NumberOfPlayersOnTeam (Team.Color.Blue);
      var redTeamCount = gameState.NumberOfPlayersOnTeam (Team.Color.Red);

      areEven = blueTeamCount == redTeamCount;

      return areEven;
    }

    internal bool TeamsAreFull() {
      var areFull = false;
      var blueTeamCount = gameState.NumberOfPlayersOnTeam (Team.Color.Blue);
      var redTeamCount = gameState.NumberOfPlayersOnTeam (Team.Color.Red);

      areFull = blueTeamCount == 4 && redTeamCount == 4;

      return areFull;
    }

    Level GetRandomLevel(Level excluding) {
      Level level = null;
      foreach (var entryLevel in gameConfiguration.levels) {
        if (entryLevel.assetName == "TestScene") {
          level = entryLevel;
          break;
        }
      }

      return level;
    }

    internal void StartPostMatch() {
      MatchGameMode.ResetForNewMatch(this);

      gameState.gameMode = GameState.GameMode.PostMatch;

      LoadLevel (6);
      PostMatchGameMode.Start (this);
    }

    public void ReceiveUpdatedPlayerProfiles(WebService.Model.UpdatePlayerStats.Response response) {
      statTracker.profiles = response.profiles;

      if (IsRecordingRandomSpectateMatch ()) {
        logger.Debug ("---- Uploading recording");
        UploadRandomSpectateRecording ();
      }

      StartPostMatch ();
    }

    public void UploadRandomSpectateRecording() {
      platform.UploadRandomSpectateRecording (spectateRecordingId, spectateRecordingFileName, statTracker);
      spectateRecordingId = null;
    }

    public void SetupGameForRecording(string recordingId) {
      spectateRecordingId = recordingId;
    }

    internal void StartTutorial (TutorialLevel tutorialLevel = null) {
      if (tutorialLevel != null) {
        LoadLevel (tutorialLevel.levelId);
        gameState.tutorialLevel = tutorialLevel;
        gameState.inMatch = true;
      } else if (gameState.inMatch == false) {
        var firstTutorialLevel = TutorialLevel.FirstTutorialLevel ();

        LoadLevel (firstTutorialLevel.levelId);
        gameState.tutorialLevel = firstTutorialLevel;
        gameState.inMatch = true;
      } else {
        var completionCommand = new TutorialLevelCompleteCommand ();
        completionCommand.levelId = gameState.tutorialLevel.levelId;
        completionCommand.time = gameState.serverTime;
        var completionClientCommand = new ClientCommand (-1, ClientCommand.Type.TutorialLevelComplete, completionCommand);

        gameState.AddClientCommand (completionClientCommand);

        gameState.inMatch = false;
      }

      if (gameState.inMatch) {
        gameState.totalMatchCount++;

        StartTutorialGameMode ();
      }
    }

    internal void StartWaitingForConnections() {
      gameState.levelId = 1000;
      gameState.gameMode = GameState.GameMode.WaitingForConnections;
    }

    internal void StartGameForMatchType() {
      gameState.paused = false;

      if (statTracker != null) {
        statTracker.Reset ();
      }

      RemoveAIPlayers ();

      ResetMatchState ();

      if (gameState.matchType == MatchType.Unranked) {
        MakeTeamsEven ();
      }

      switch(gameState.matchType) {
        case MatchType.Custom: {
            StartCustomMatchLobby ();
            break;
          }
        default: {
            StartSkinSelection ();
            break;
          }
      }

      VoiceUtility.SendAllActorsTeamVoiceConnect(this);
    }

    public int AddAIPlayers()
    {
      int amountAdded = 0;

      if (gameConfiguration.ai.fillSlots)
      {
        int playerCount = gameState.NumberOfPlayers();;
        
        if (playerCount < 8)
        {
          amountAdded = 8 - playerCount;
        }
      }
      else
      {
        if (aiManager.aiPlayerCount == 0)
        {
          amountAdded = 1;
        }
      }
      
      for (int i = 0; i < amountAdded; i++)
      {
        Player aiPlayer = aiManager.CreateAIPlayer(this, TeamToAssignPlayer(1));
        aiPlayer.ready = true;
      }
      
      return amountAdded;
    }

    internal void StartSkinSelection() {

      gameState.paused = false;
      gameState.gameMode = GameState.GameMode.SkinSelection;
      LoadLevel(998);

      // Create queens if we don't have any.
      if (gameState.QueenCountOnTeam (Team.Color.Blue) == 0) {
        AssignQueenOnTeam (Team.Color.Blue);
      }

      if (gameState.QueenCountOnTeam (Team.Color.Red) == 0) {
        AssignQueenOnTeam (Team.Color.Red);
      }

      switch (gameState.matchType) {
        case MatchType.Unranked: {
            AddAIPlayers ();
            break;
          }
      }

      SkinSelectionGameMode.Start(this);
    }

    internal void StartCustomMatchSkinSelection() {
      gameState.paused = false;
      gameState.gameMode = GameState.GameMode.SkinSelection;
      SkinSelectionGameMode.Start (this);
    }

    private void StartCustomMatchLobby() {
      gameState.gameMode = GameState.GameMode.CustomMatchLobby;
      LoadLevel (1001);
      CustomMatchLobbyGameMode.Start (this);
    }

    private void StartTeamSelectionGallery() {
      gameState.gameMode = GameState.GameMode.TeamSelectionGallery;
      LoadLevel (8);
      TeamSelectionGalleryGameMode.Start (this);
    }

    internal void StartRoleSelect() {
      gameState.paused = false;
      gameState.gameMode = GameState.GameMode.RoleSelect;
      LoadLevel(997);
      RoleSelectGameMode.Start (this);
    }

    internal bool MapPoolGenerated() {
      var result = gameState.mapPool [0] != 0;
      return result;
    }

    internal void GenerateMapPool() {
      gameState.mapPool = Level.GenerateMapPool (this);
    }

    internal void StartMatch(bool immediate, bool initMapPool, bool useMapPool = true) {
      if (immediate) {
        gameState.serverTimeToStartGame = gameState.serverTime + 0.001f;
        gameState.startGameCountdown = 0;
        gameState.gameMode = GameState.GameMode.Match;
      } else {
        if (useMapPool) {
          if (initMapPool) {
            GenerateMapPool ();
          }

          gameState.gameMode = GameState.GameMode.NextLevel;
          gameState.selectedLevelId = gameState.mapPool [gameState.gameCount];
          gameState.serverTimeToStartGame = gameState.serverTime + gameConfiguration.gameParams.nextLevelTime;
        } else {
          MatchGameModeSetup ();
        }
      }

      Level level = null;
      if (gameState.selectedLevelId == 0) {
        level = GetRandomLevel (gameState.lastRandomLevel);
        gameState.lastRandomLevel = level;
      } else {
        level = Level.GetLevelById (gameState.selectedLevelId);
        gameState.lastRandomLevel = null;
      }

      LoadLevel (level.id);

      if (gameState.inMatch == false) {
        splunkLogger.Info(Utility.LogEvent.Type.MatchStart, this); 
      }

      gameState.inMatch = true;
      gameState.totalMatchCount++;
      gameState.matchState.endGameState = new GameState.EndGameState ();

      switch (gameState.gameMode) {
        case GameState.GameMode.Match: {
            MatchGameMode.Start (this);
            break;
          }
        case GameState.GameMode.NextLevel: {
            NextLevelGameMode.Start (this);
            break;
          }
      }
    }

    internal void StartResetDelay(float duration) {
      gameState.paused = true;
      gameState.resetDelay = 0;
      gameState.resetDuration = duration;
    }

    internal bool ResetDelayInProgress() {
      return gameState.resetDuration != 0;
    }

    internal bool ResetDelayFinished(float dt) {
      gameState.resetDelay = System.Math.Max (0, gameState.resetDelay += dt);
      if (gameState.resetDelay >= gameState.resetDuration) {
        ResetDelayEnd ();
        return true;
      } else {
        return false;
      }
    }

    internal void ResetDelayEnd() {
      gameState.resetDelay = 0;
      gameState.resetDuration = 0;
    }

    internal void ProcessTeamSelectionCommand(TeamSelectionCommand command, Actor actor) {
      switch (command.command) {
        case TeamSelectionCommand.Type.SwitchPlayerType: {
            SwitchPlayerType (actor.actorNr, command.inputID);
            break;
          }
        case TeamSelectionCommand.Type.Ready: {
            PlayerReadyUtility.PlayerReady (this, actor.actorNr, command.inputID, true);
            if (PlayerReadyUtility.AllPlayersReady (this) && gameState.EachTeamHasOneQueen ()) {
              StartMatch (immediate: false, initMapPool: true, useMapPool: true);
            }
            break;
          }
        case TeamSelectionCommand.Type.NotReady: {
            PlayerReadyUtility.PlayerReady (this, actor.actorNr, command.inputID, false);
            break;
          }
        case TeamSelectionCommand.Type.Join: {
            AssignPlayers (actor.actorNr, new[] { command.inputID });
            break;
          }
        case TeamSelectionCommand.Type.SwitchTeam: {
            SwitchTeam (actor.actorNr, command.inputID);
            break;
          }
      }
    }

    private void ClearObjectPools() {
      world.traceContextPool.Clear();
      simulationMemory.ClearObjectPools();
    }

    private void VerifyObjectPools() {
      platform.Assert(world.traceContextPool.IsPoolEmpty(), null);
      platform.Assert(simulationMemory.passiveCollisionResponses.IsPoolEmpty(), null);
      platform.Assert(simulationMemory.collisionResponses.IsPoolEmpty(), null);
    }

    void NotifyClientsGameConfigurationChanged(byte[] bytes) {
      var clientCommand = new ClientCommand (-1, ClientCommand.Type.UpdateGameConfiguration, bytes);
      gameState.AddClientCommand (clientCommand);
    }

    void NotifyClientsAnimationConfigChanged(byte[] bytes) {
      var clientCommand = new ClientCommand(-1, ClientCommand.Type.UpdateAnimationConfig, bytes);
      gameState.AddClientCommand(clientCommand);
    }

    internal void ProcessDEBUGSelectLevelCommand(DEBUGSelectLevelCommand command) {
      RemoveAIPlayers ();

      Reset ();
      gameState.selectedLevelId = command.levelID;
      gameState.levelId = command.levelID;
      gameState.tutorialLevel = null;

      var tutorialLevel = TutorialLevel.TutorialLevelWithLevelID(command.levelID);
      if (tutorialLevel != null) {
        StartTutorial (tutorialLevel);
      } else {

        for (var idx = 0; idx < gameState.mapPool.Length; ++idx) {
          gameState.mapPool [idx] = command.levelID;
        }

        switch (gameState.levelId) {
          case 8: {
              StartTeamSelectionGallery ();
              break;
            }
          case 6: {
              StartPostMatch ();
              break;
            }
          default: {
              StartMatch(command.immediate, false, useMapPool: false);
              break;
            }
        }
      }
    }

    internal void ProcessNonVervalCommunicationCommand(NonVerbalCommunicationCommand command, Actor actor) {
      if (!isClient) {
        switch (gameState.gameMode) {
          case GameState.GameMode.Match: {
              NonVerbalCommunication.ProcessNonVerbalCommunication (this, command, actor);
              break;
            }
        }
      }
    }

    void ProcessWaitForRecordingCommand() {
      gameState.gameMode = GameState.GameMode.SpectateRandomLoading;
    }

    internal void ProcessPromoteBlackTeamCommand(PromoteBlackTeamCommand command) {
      var team = gameState.teams [command.team];
      var otherTeam = gameState.teams [team.color.OtherTeamIndex ()];

      team.blackTeam = true;
      otherTeam.blackTeam = false;
    }

    internal void ProcessPromoteQueenCommand(PromoteQueenCommand command) {
      if (!isClient) {
        var player = gameState.GetPlayer (command.actorNr, command.inputID);
        if (player != null && !player.isSpectator && !player.IsQueen) {
          var currentQueen = gameState.GetQueenPlayerForTeam (player.team);

          var playerEntity = gameState.GetEntityByActorNr (player.actorNr, player.inputID);
          if (playerEntity == null) {
            SpawnPlayer (command.actorNr, command.inputID, skipSpawn: false, makeInvincible: true);
            playerEntity = gameState.GetEntityByActorNr (player.actorNr, player.inputID);
          }

          ChangeEntityType (playerEntity, Entity.EntityType.Queen, QueenBrain.attackType);
          player.type = Entity.EntityType.Queen;

          if (currentQueen != null) {
            currentQueen.type = Entity.EntityType.Runner;
            var currentQueenEntity = gameState.GetEntityByActorNr (currentQueen.actorNr, currentQueen.inputID);
            if (currentQueenEntity != null) {
              ChangeEntityType (currentQueenEntity, Entity.EntityType.Runner, RunnerBrain.attackType);
            }
          }
        }
      }
    }

    internal void ProcessStartTutorialCommand(StartTutorialCommand command) {
      var tutorialLevel = TutorialLevel.TutorialLevelWithLevelID (command.levelID);
      SetMatchType (MatchType.Tutorial);
      StartTutorial (tutorialLevel);
    }

    internal void ProcessEndMatchCommand(int actorNr) {
      if (actorNr == ownerActorNr) {
        MatchGameMode.ResetForNewMatch(this);
        StartGameForMatchType ();
      }
    }

    internal void ProcessSpectateCommand(SpectateCommand command) {
      if (!isClient) {
        switch (command.type) {
          case SpectateCommand.Type.StartRecording: {
              spectateRecorder.StartRecording (this, command.recordingPath);
              break;
            }
          case SpectateCommand.Type.StopRecording: {
              spectateRecorder.StopRecording ();
              break;
            }
          case SpectateCommand.Type.StartPlayback: {
              spectateRecorder.LoadRecording (this, command.recordingPath);
              break;
            }
          case SpectateCommand.Type.StopPlayback: {
              spectateRecorder.StopPlayback ();
              break;
            }
        }
      }
    }

    internal void ProcessDEBUGRecordingCommand(DEBUGRecordingCommand command) {
      if (!isClient) {
        switch (command.recordingType) {
          case DEBUGRecordingCommand.Type.StartPlayback: {
              if (debugGameRecorder.isPlaying) {
                debugGameRecorder.StopPlayback (this);
              }
              debugGameRecorder.LoadRecording (command.recordingName);
              debugGameRecorder.StartPlayback (this, command.startTick, command.endTick);

              break;
            }
          case DEBUGRecordingCommand.Type.StopPlayback: {
              debugGameRecorder.StopPlayback (this);
              break;
            }
          case DEBUGRecordingCommand.Type.StartRecording: {
              var recordingName = gameState.totalMatchCount.ToString ();
              recordingName += "-" + (DateTime.UtcNow - (new DateTime (1970, 1, 1))).TotalSeconds;
              recordingName += "-" + gameState.level.name;

              debugGameRecorder.StartRecording (this, recordingName, command.recordSnapshotIntervals);
              break;
            }
          case DEBUGRecordingCommand.Type.StopRecording: {
              debugGameRecorder.StopRecording ();
              break;
            }
        }
      }
    }

    internal void ProcessDEBUGSwitchTeamCommand(DEBUGSwitchTeamCommand command) {
      if (!isClient) {
        var player = gameState.GetPlayer (command.actorNr, command.inputID);
        if (player != null) {
          if (command.team == Team.Color.Blue || command.team == Team.Color.Red) {
            player.team = command.team;
            var entity = gameState.GetEntityByActorNr (command.actorNr, command.inputID);
            if (entity != null && entity.isPlayerEntity) {
              entity.teamColor = command.team;
            }
          }
        }
      }
    }

    internal void ProcessDEBUGSwapUpgradesCommand(DEBUGSwapUpgradesCommand command) {
      if (!isClient) {
        for (var gateIdx = 0; gateIdx < gameState.gates.Length; ++gateIdx) {
          var gate = gameState.gates [gateIdx];
          for (var upgradeIdx = 0; upgradeIdx < gate.upgrades.Length; ++upgradeIdx) {
            var upgrade = gate.upgrades [upgradeIdx];
            upgrade.type = command.upgrade;
          }
        }
      }
    }

    internal void ProcessDEBUGUpdateGameConfigurationCommand(byte[] bytes) {
      var updatedGameParameters = GameConfigurationSerializer.DeserializeFromBytes(bytes);
      UpdateGameConfiguration (updatedGameParameters);
      NotifyClientsGameConfigurationChanged (bytes);
    }

    internal void ProcessDEBUGUpdateAnimationConfig(byte[] bytes) {
      Animation.ConfigImporter.ImportFromByes (animationStates, bytes);
      NotifyClientsAnimationConfigChanged (bytes);
    }

    internal void ProcessDEBUGLoadPostMatchData(byte[] bytes) {
      statTracker = Tracker.Deserialize (bytes);
    }

    internal void ThinkEntities(float dT) {
      for (int idx = gameState.staticEntityCount; idx < 500; ++idx) {
        Entity entity = gameState.entities [idx];
        if (entity.inUse) {
          EntityThink (entity, dT);
        }
      }

      for (int i = 0; i < gameState.matchState.glances.Count; ++i) {
        ProcessGlance (gameState.matchState.glances [i]);
      }

      gameState.matchState.glances.Clear ();
    }

    internal void AddGlance(GlanceInfo glanceInfo) {
      if (isServer) {
        gameState.matchState.glances.Add (glanceInfo);
      }
    }

    internal void ProcessGlance(GlanceInfo glanceInfo) {
      var endAttackOnGlance = false;
      switch (glanceInfo.glanceType) {
        case Entity.GlanceType.Regular: {
            if (gameConfiguration.debugParams.endAttackOnGlance) {
              endAttackOnGlance = true;
            }
            break;
          }
        case Entity.GlanceType.Berry: {
            if (gameConfiguration.gameParams.thrownBerryGlances) {
              endAttackOnGlance = true;
            }

            break;
          }
        case Entity.GlanceType.Bump: {
            endAttackOnGlance = false;
            break;
          }
      }

      var glanceEntityA = gameState.GetEntityByEntityID (glanceInfo.entityAID);
      var glanceEntityB = gameState.GetEntityByEntityID (glanceInfo.entityBID);

      var interuptedEntityA = false;
      var interuptedEntityB = false;
      if (endAttackOnGlance) {
        interuptedEntityA = glanceEntityA != null && glanceEntityA.inUse;
        interuptedEntityB = glanceEntityB != null && glanceEntityB.inUse;
      } else {
        interuptedEntityA = glanceEntityA != null && glanceEntityA.inUse && glanceEntityA.attack.dashAttack && !glanceEntityA.isDiving;
        interuptedEntityB = glanceEntityB != null && glanceEntityB.inUse && glanceEntityB.attack.dashAttack && !glanceEntityB.isDiving;
      }

      if (interuptedEntityA) {
        AttackSystem.EndAttack (this, glanceEntityA);
      }

      if (interuptedEntityB) {
        AttackSystem.EndAttack (this, glanceEntityB);
      }
    }

    void SharedPlayerThink(Entity entity, ClientInputFrame inputFrame) {
      platform.Assert (entity.isPlayerControlled || entity.isAIControlled, "entityFlag not set for playerControled or AIControlled");

      if (entity.respawnTime > 0 && entity.respawnTime > gameState.serverTime) {
        return;
      }

      // Update glance
      if (entity.glanceType != Entity.GlanceType.None) {
        if (entity.glanceTime > 0) {
          entity.glanceTime -= inputFrame.currentInputCommand.deltaTime;
        } else {
          entity.glanceType = Entity.GlanceType.None;
          entity.glanceTime = 0;
        }
      }

      switch (entity.entityType) {
        case Entity.EntityType.Runner: {
            RunnerBrain.SharedThink(this, entity, inputFrame);
            break;
          }
        case Entity.EntityType.Warrior: {
            WarriorBrain.SharedThink(this, entity, inputFrame);
            break;
          }

        case Entity.EntityType.Queen: {
            QueenBrain.SharedThink(this, entity, inputFrame);
            break;
          }
      }
    }

    void ServerPlayerThink(Entity entity, InputCommand currentInputCommand, InputCommand lastInputCommand) {
      var morphingEnabled = !gameConfiguration.gameParams.beta && gameConfiguration.debugParams.morphHotkeyEnabled;
      var canMorph = entity.serverTimeToTransform <= 0;

      // morph ourselves to the next form in availableTypes
      if (morphingEnabled && canMorph && InputCommand.ButtonPressed (InputCommand.Flag.Morph, currentInputCommand, lastInputCommand)) {
        if (entity.isRidingSnail) {
          MatchGameMode.DisengageSnail (this, entity);
        }
        var availableTypes = Attack.availableTypesMap.Keys.ToList ();
        switch (entity.entityType) {
          case Entity.EntityType.Runner: {
              ChangeEntityType(entity, Entity.EntityType.Warrior, Attack.availableTypesMap[availableTypes[0]].type);
              break;
            }
          case Entity.EntityType.Warrior: {
              entity.attackType = entity.mainAttackType;
              var idx = 0;
              for (var i = 0; i < availableTypes.Count; ++i) {
                if (availableTypes [i] == entity.attackType) {
                  idx = i;
                  break;
                }
              }
              if (idx == availableTypes.Count - 1) {
                ChangeEntityType (entity, Entity.EntityType.Queen, QueenBrain.attackType);
              } else {
                var newAttackType = availableTypes[idx + 1];
                ChangeEntityType(entity, Entity.EntityType.Warrior, newAttackType);
              }
              break;
            }
          case Entity.EntityType.Queen: {
              var player = gameState.GetPlayer (entity.actorNr, entity.inputID);
              if (player != null && player.entitySkin == Entity.EntitySkin.None) {
                player.entitySkin = gameState.GetNextAvailableSkinForTeam (player.team);
              }
              ChangeEntityType(entity, Entity.EntityType.Runner, RunnerBrain.attackType);
              break;
            }
        }
      }

      switch (entity.entityType) {
        case Entity.EntityType.Runner: {
            RunnerBrain.ServerThink(this, entity, currentInputCommand, lastInputCommand);
            break;
          }
      }
    }

    void BerryDepositThink(Entity entity, float dT) {
      if (entity.serverTimeToEndBerryDepositInteraction != 0
        && gameState.serverTime >= entity.serverTimeToEndBerryDepositInteraction) {
        MatchGameMode.EndBerryDepositInteraction(this, entity, cancel: false);
      }
    }

    void PlayerThink(ClientInputFrame inputFrame, Entity entity) {
      var entityId = entity.id;
      var player = gameState.GetPlayer(entity.actorNr, entity.inputID);
      var actor = gameState.GetActor (entity.actorNr);
      var currentInputCommand = inputFrame.currentInputCommand;
      var lastInputCommand = inputFrame.lastInputCommand;

      if (currentInputCommand.serverSimTick > entity.simTickSpawned) {

        UpdatePlayerAnimation (entity, currentInputCommand.deltaTime, currentInputCommand, lastInputCommand);

        if (entity.isPlayerControlled || entity.isAIControlled) {
          SharedPlayerThink (entity, inputFrame);
        }

        if (!isClient) {
          ServerPlayerThink (entity, currentInputCommand, lastInputCommand);
        }

        if (entity.IsValid(entityId)) {
          UpdatePlayerAnimation(entity, 0, currentInputCommand, lastInputCommand);

          AttackSystem.Update (this, entity, currentInputCommand, lastInputCommand);
        }
      }
    }

    internal void UpdatePlayerAnimation(Entity entity, float dT) {
      var player = gameState.GetPlayer (entity.actorNr, entity.inputID);
      var actor = gameState.GetActor (entity.actorNr);
      var currentInputCommand = player.GetInputCommandForSimTick(actor.simTick);
      var lastInputCommand = player.GetInputCommandForSimTick(actor.simTick - 1);

      UpdatePlayerAnimation (entity, dT, currentInputCommand, lastInputCommand);
    }

    internal void UpdatePlayerAnimation(Entity entity, float dT, InputCommand currentInputCommand, InputCommand lastInputCommand) {
      switch (entity.entityType) {
        case Entity.EntityType.Runner: {
            Animation.RunnerAnimator.Update(this, entity, dT, currentInputCommand, lastInputCommand, RunnerBrain.moveSpec, gameConfiguration.animationParams.runner);
            break;
          }
        case Entity.EntityType.Warrior: {
            Animation.WarriorAnimator.Update(this, entity, dT, currentInputCommand, lastInputCommand);
            break;
          }
        case Entity.EntityType.Queen: {
            Animation.QueenAnimator.Update(this, entity, dT, currentInputCommand, lastInputCommand);
            break;
          }
      }
    }

    internal void RemoveAIPlayers() {
      
      for (var idx = gameState.playerCount - 1; idx >= 0; --idx) {
        var player = gameState.players [idx];
        if (player.aiControlled) {
          RemovePlayer (player);
        }
      }
    }

    void EntityThink(Entity entity, float dT) {

      if (gameState.matchState.endGameState.winCondition == GameState.WinCondition.None) {

        var entityId = entity.id;

        switch (entity.entityType) {
          case Entity.EntityType.Berry: {
              BerryBrain.ServerThink(this, entity, dT);
              break;
            }
          case Entity.EntityType.BerryDeposit: {
              BerryDepositThink (entity, dT);
              break;
            }
          case Entity.EntityType.LaserShot: {
              LaserShotBrain.ServerThink (this, entity, dT);
              break;
            }
          case Entity.EntityType.Snail: {
              if (entity.teamColor == Team.None && !entity.isGrounded) {
                SnailBrain.MoveSnailNoRunner (this, entity, dT);
              }
              MatchGameMode.CheckToFinishSnailEating (this, entity);
              break;
            }
        }

        if (entity.IsValid (entityId)) {
          if (entity.serverTimeToRemove != 0 && gameState.serverTime >= entity.serverTimeToRemove) {
            RemoveEntity (entity.id);
          } else {
            if (entity.isPlayerEntity && entity.actorNr != this.GetServerActor ().actorNr) {
              var actor = gameState.GetActor (entity.actorNr);
              var player = gameState.GetPlayer (entity.actorNr, entity.inputID);

              const float InactivityNudgeTimer = 0.25f;
              if (player.lastInputCommandServerTime >= 0 && gameState.totalTime - player.lastInputCommandServerTime > InactivityNudgeTimer) {
                var alignFrame = default(InputCommand);
                alignFrame.inputID = entity.inputID;
                alignFrame.clientSimTick = actor.simTick + 1;
                alignFrame.serverSimTick = actor.serverSimTick;
                alignFrame.deltaTime = dT;

                var lastActiveInputCommandServerTime = player.lastActiveInputCommandServerTime;

                var inputFrame = new ClientInputFrame ();
                inputFrame.currentInputCommand = alignFrame;
                inputFrame.simulateChildren = true;
                ProcessInputCommand (inputFrame, actor);

                player.lastActiveInputCommandServerTime = lastActiveInputCommandServerTime;
              }
            }

            if (entity.startSpawnTime >= 0) {
              if (entity.startSpawnTime < gameState.serverTime) {
                entity.startSpawnTime = -1;
                entity.isSpawning = true;
              }
            } else if (entity.respawnTime > 0 && entity.respawnTime < gameState.serverTime) {
              entity.isSpawning = false;
              entity.respawnTime = 0;
              if (entity.isPlayerEntity) {
                entity.died = false;
                entity.collides = true;
              }
            }

            if (entity.invincibilityTime < gameState.serverTime && entity.invincibilityTime > 0) {
              entity.DisableInvinciblity ();
            }

            switch (entity.entityType) {
              case Entity.EntityType.AttackVolume: {
                  if (entity.animationData [0].animatorType == Animation.AnimatorType.Shield) {
                    Animation.ShieldAnimator.Update(this, entity, dT);
                  }
                  break;
                }
              case Entity.EntityType.BerryStack: {
                  Animation.BerryStackAnimator.Update(entity, dT);
                  break;
                }
              case Entity.EntityType.Dust: {
                  Animation.DustAnimator.Update(this, entity, dT);
                  break;
                }
              case Entity.EntityType.LaserShot: {
                  Animation.LaserShotAnimator.Update(this, entity, dT);
                  break;
                }
              case Entity.EntityType.LaserMuzzleFlash: {
                  Animation.LaserMuzzleFlashAnimator.Update(this, entity, dT);
                  break;
                }
              case Entity.EntityType.QueenSpawn: {
                  Animation.QueenSpawnAnimator.Update(this, entity, dT);
                  break;
                }
              case Entity.EntityType.Snail: {
                  Animation.SnailAnimator.Update(this, entity, dT);
                  break;
                }
              case Entity.EntityType.Runner: {
                  Animation.RunnerAnimator.UpdateBerryDepositAnimations(this, entity, dT, RunnerBrain.moveSpec, gameConfiguration.animationParams.runner);
                  break;
                }
              case Entity.EntityType.TransformGate: {
                  Animation.TransformGateAnimator.Update(this, entity, dT);
                  break;
                }
            }
          }
        }
      }
    }

    public Team GetEntityTeam(Entity entity) {
      Team team = null;
      if (entity.inUse && entity.teamColor != Team.Color.None) {
        team = gameState.teams [entity.teamColor.Index()];
      } else {
        team = gameState.NoneTeam;
      }

      return team;
    }

    public Team.Color TeamToAssignPlayer(int playerCount) {
      Team.Color team = Team.Color.None;

      var teamCounts = GetTeamPlayerCounts();
      team = teamCounts[Team.Blue.Index ()] <= teamCounts[Team.Red.Index ()] ? Team.Blue : Team.Red;

      return team;
    }

    public bool AssignPlayers(int actorNr, int[] inputIDs, string nickname = null, Team.Color team = Team.Color.None) {
      bool success = false;

      var reservedPlayers = new List<ReservedPlayer>();

      foreach (var inputId in inputIDs) {
        var reservedPlayerId = string.Format("{0}-{1}", actorNr, inputId);
        var reservedPlayer = ReservedPlayerByPlayerID(reservedPlayerId);
        if (reservedPlayer != null) {
          reservedPlayers.Add(reservedPlayer);
        } else {
          reservedPlayer = new ReservedPlayer();
          reservedPlayer.SetActorNrInputId(actorNr, inputId);
          reservedPlayer.team = team;
          reservedPlayer.preferredRole = WebService.Model.PreferredRole.Either;
          reservedPlayers.Add(reservedPlayer);
        }
      }

      success = AssignReservedPlayers(actorNr, reservedPlayers, nickname);

      return success;
    }

    public bool AssignReservedPlayers(int actorNr, List<ReservedPlayer> players, string nickname) {
      platform.Assert (players.Count > 0, "Tried to assign 0 reserved players");

      if (players.Count == 0) {
        return false;
      }

      var succes = false;

      var actor = gameState.GetActor(actorNr);
      if (actor == null) {
        actor = gameState.AddActor(actorNr);
      }

      var team = players[0].team;
      if (actor != null) {

        if (gameState.matchType == MatchType.Custom && gameState.gameMode == GameState.GameMode.CustomMatchLobby) {
          team = Team.Color.None;
          succes = true;
        } else {
          if (team == Team.Color.None) {
            team = TeamToAssignPlayer (players.Count);
          }
        }

        bool hasRolePreference = false;
        foreach (var player in players) {
          player.actorNr = actorNr;
          player.team = team;

          if (player.preferredRole != WebService.Model.PreferredRole.Either) {
            hasRolePreference = true;
          }
        }

        if (team != Team.None) {
          if (team != Team.Color.Spectator) {
            int openSlotCount = gameState.NumberOfOpenSlotsOnTeam(team);
            
            if ( openSlotCount < players.Count ) {

              int aiPlayerCount = gameState.NumberOfAIPlayersOnTeam(team);
              
              //check if available slots combined with ai slots>= number of players
              if (openSlotCount + aiPlayerCount >= players.Count) {
                succes = true;
                int remainingSlotsNeeded = players.Count - openSlotCount;
                var queen = gameState.GetQueenPlayerForTeam(team);
                
                if (queen.aiControlled) {
                  if (hasRolePreference) {
                    RemovePlayer (queen);
                    remainingSlotsNeeded--;
                  }
                }

                for (var idx = gameState.playerCount - 1; idx >= 0 && remainingSlotsNeeded > 0; --idx) {
                  var player = gameState.players [idx];
                  if (player.aiControlled && player.team == team) {
                    RemovePlayer (player);
                    remainingSlotsNeeded--;
                  }
                }
              }
            } else {
              // There are enough open slots.
              succes = true;
            }
          }
        }
      }

      if (succes) {
        var newPlayers = new List<Player> ();
        foreach (var player in players) {
          var newPlayer = CreateGamePlayerFromReservedPlayer (player, actorNr, nickname);
          newPlayers.Add (newPlayer);
        }

        if (gameState.QueenCountOnTeam(team) == 0) {
          AssignQueenOnTeamFromPlayers (team, newPlayers);
        }

        ActorJoined (actor);
      } else {
        for (var idx = players.Count - 1; idx >= 0; --idx) {
          RemoveReservedPlayer (players [idx], false);
        }

        RemoveActor (actorNr, allowReconnect: false);
      }

      return succes;
    }

    private Player CreateGamePlayerFromReservedPlayer(ReservedPlayer reservedPlayer, int actorNr, string nickname) {
      var matchingReservedPlayer = ReservedPlayerByPlayerID(reservedPlayer.playerId);
      if (matchingReservedPlayer == null) {
        reservedPlayers.Add(reservedPlayer);
      }

      var player = gameState.AddPlayer(actorNr, reservedPlayer.inputId, reservedPlayer.team, false, false);
      AssignNickname(player, nickname);
      
      player.playerId = reservedPlayer.playerId;
      player.inParty = reservedPlayer.inParty;
      player.partyLeader = reservedPlayer.partyLeader;
      player.preferredRole = reservedPlayer.preferredRole; 
      player.type = Entity.EntityType.Runner;
      player.entitySkin = gameState.GetNextAvailableSkinForTeam (player.team);

      return player;
    }

    public ReservedPlayer ReservedPlayerByPlayerID(string playerID) {
      foreach (var player in reservedPlayers) {
        if (player.playerId == playerID) {
          return player;
        }
      }

      return null;
    }

    public ReservedPlayer ReservedPlayerByActorNrInputID(int actorNr, int inputID) {
      ReservedPlayer reservedPlayer = null;
      var player = gameState.GetPlayer(actorNr, inputID);
      if (player != null) {
        reservedPlayer = ReservedPlayerByPlayerID(player.playerId);
      }

      return reservedPlayer;
    }

    public void AddReservedPlayers(List<ReservedPlayer> reservedPlayers) {
      foreach (var reservedPlayer in reservedPlayers) {
        var existingReservedPlayer = ReservedPlayerByPlayerID(reservedPlayer.playerId);
        if (existingReservedPlayer == null) {
          this.reservedPlayers.Add(reservedPlayer);
        } else {
          logger.Debug("Reserved player " + reservedPlayer.playerId + " already exists!");
        }
      }

      switch (gameState.gameMode) {
        case GameState.GameMode.CustomMatchLobby: {
            CustomMatchLobbyGameMode.AddReservedPlayers (this, reservedPlayers);
            break;
          }
      }
    }

    public void AddReservedPlayer(ReservedPlayer reservedPlayer) {
      AddReservedPlayers(new List<ReservedPlayer>() { reservedPlayer });
    }

    public void RemoveReservedPlayersByActorNr(int actorNr, bool allowReconnect) {
      for (var idx = reservedPlayers.Count - 1; idx >= 0; --idx) {
        var reservedPlayer = reservedPlayers[idx];
        if (reservedPlayer.actorNr == actorNr) {
          logger.Debug("Removing reserved player by actor");
          RemoveReservedPlayer(reservedPlayer, allowReconnect );
        }
      }
    }

    public void RemoveReservedPlayersByUserId(string userId) {
      for (var idx = reservedPlayers.Count - 1; idx >= 0; --idx) {
        var reservedPlayer = reservedPlayers[idx];
        if (reservedPlayer.userId == userId) {
          logger.Debug("Removing reserved player by userID");
          RemoveReservedPlayer(reservedPlayer, false);
        }
      }
    }

    public void RemoveReservedPlayer(string playerId, bool allowReconnect) {
      var reservedPlayer = ReservedPlayerByPlayerID(playerId);
      if (reservedPlayer != null) {
        logger.Debug("Removing reserved player by playerID");
        RemoveReservedPlayer(reservedPlayer, allowReconnect);
      } else {
        logger.Debug("Reserved player " + playerId + " does not exist!");
      }
    }

    public bool CanApplyTimeoutPunishment(ReservedPlayer reservedPlayer) {
      return IsRankedMatch() && reservedPlayer.inputId == 0 && gameConfiguration.gameParams.rankedDisconnectTimeoutEnabled;
    }

    private void RemoveReservedPlayer(ReservedPlayer reservedPlayer, bool allowReconnect) {
      
      if (allowReconnect) {
        platform.RankedPlayerDisconnect(reservedPlayer);
      } else {
        reservedPlayers.Remove(reservedPlayer);
        if (CanApplyTimeoutPunishment(reservedPlayer) && gameState.gameMode != GameState.GameMode.PostMatch && gameState.gameMode != GameState.GameMode.WaitingForConnections) {
          platform.ApplyTimeoutPunishment(reservedPlayer.userId);
        }
      }
      
      if (reservedPlayers.Count == 0) {
        logger.Debug("No more players. Shutting down...");
        Shutdown();
      } else {
        switch (gameState.gameMode) {
          case GameState.GameMode.CustomMatchLobby: {
              CustomMatchLobbyGameMode.RemoveReservedPlayer (this, reservedPlayer);
              break;
            }
          case GameState.GameMode.Match:
          case GameState.GameMode.NextLevel:
          case GameState.GameMode.SkinSelection: {
              if (IsRankedMatch ()) {
                var blueCount = 0;
                var redCount = 0;
                for (var idx = 0; idx < reservedPlayers.Count; ++idx) {
                  var player = reservedPlayers [idx];
                  if (player.team == Team.Blue) {
                    blueCount++;
                  } else {
                    redCount++;
                  }
                }

                if (redCount == 0 || blueCount == 0) {
                  Team.Color winner;
                  Team.Color loser;
                  if (redCount == 0) {
                    winner = Team.Blue;
                    loser = Team.Red;
                  } else {
                    winner = Team.Red;
                    loser = Team.Blue;
                  }

                  statTracker.DropAllPlayersOnTeam (loser);
                  SetEndGameState (GameState.WinCondition.None, winner);

                  if (!MapPoolGenerated ()) {
                    GenerateMapPool ();
                  }

                  statTracker.EndGame (this);

                  MatchGameMode.TransitionToPostMatch (this);
                }
              }
              break;
            }
          case GameState.GameMode.PostMatch: {
              break;
            }
          case GameState.GameMode.WaitingForConnections: {
              break;
            }
        }
      }
    }

    internal void AssignQueens() {
      AssignQueenOnTeam (Team.Color.Blue);
      AssignQueenOnTeam (Team.Color.Red);
    }

    internal void AssignQueenOnTeam(Team.Color team) {
      logger.Debug("Applying " + team.ToString () + " team roles");

      var teamPlayers = new List<Player> ();
      for (var idx = 0; idx < gameState.playerCount; ++idx) {
        var player = gameState.players [idx];
        if (player.team == team) {
          teamPlayers.Add (player);
        }
      }

      AssignQueenOnTeamFromPlayers (team, teamPlayers);
    }

    internal void AssignQueenOnTeamFromPlayers(Team.Color team, List<Player> players) {
      if (players.Count > 0) {
        var queens = new List<Player>();
        var eitherPlayers = new List<Player>();

        for (var idx = 0; idx < players.Count; ++idx) {
          var player = players [idx];
          if (player.type == Entity.EntityType.Queen) {
            player.type = Entity.EntityType.Runner;
            player.entitySkin = gameState.GetNextAvailableSkinForTeam (player.team);
          }
        }

        foreach (var player in players) {
          if (player.preferredRole == WebService.Model.PreferredRole.Queen) {
            queens.Add(player);
          } else if (player.preferredRole == WebService.Model.PreferredRole.Either) {
            eitherPlayers.Add(player);
          }
        }

        Player selectedQueen = null;

        if (queens.Count == 0) {
          logger.Debug("No queens on the " + team.ToString () + " team.");

          if (eitherPlayers.Count > 0) {
            var idx = random.Next(eitherPlayers.Count);
            selectedQueen = eitherPlayers[idx];

            logger.Debug("Assigned preferred either " + selectedQueen.nickname + " as the queen");
          } else {
            // just randomly assign someone no matter what they prefer
            var idx = random.Next(players.Count);

            selectedQueen = players[idx];
            logger.Debug("Assigned preferred worker " + selectedQueen.nickname + " as the queen because we do not have either players or queen players");
          }
        } else if (queens.Count == 1) {
          // assign the queen
          logger.Debug("Matched one queen! Assigning them as queen on " + team.ToString () + " team.");
          selectedQueen = queens[0];
        } else if (queens.Count > 1) {
          logger.Debug(queens.Count + " queens were put into this match. Selecting one at random...");
          var idx = random.Next(queens.Count);
          selectedQueen = queens[idx];

          logger.Debug("Selected player " + selectedQueen.playerId + " as the queen");
        }

        if (selectedQueen != null) {
          selectedQueen.type = Entity.EntityType.Queen;
          selectedQueen.entitySkin = Entity.EntitySkin.None;
        }
      }
    }

    private void ActorJoined(Actor actor) {
      switch (gameState.gameMode) {
        case GameState.GameMode.PostMatch: {
            PostMatchGameMode.ActorJoined (this, actor);
            break;
          }
        case GameState.GameMode.CustomMatchLobby: {
            CustomMatchLobbyGameMode.ActorJoined (this, actor);
            break;
          }
      }

      if (gameState.gameMode == GameState.GameMode.TeamSelectionGallery 
        || gameState.gameMode == GameState.GameMode.Match
        || gameState.gameMode == GameState.GameMode.PostMatch
        || gameState.gameMode == GameState.GameMode.SkinSelection
        || gameState.gameMode == GameState.GameMode.NextLevel) {
        VoiceUtility.SendActorTeamVoiceConnect(this, actor);
      }
    }

    private void AssignNickname(Player player, string nickname) {
      if (gameConfiguration.gameParams.switchDemo) {
        string newNickname = "";
        if (player.IsQueen) {
          newNickname = "Queen";
        }
        else {
          switch (player.entitySkin) {
            case Entity.EntitySkin.Stripes:
            {
              newNickname = "Stripes";
              break;
            }
            case Entity.EntitySkin.Skull:
            {
              newNickname = "Skull";
              break;
            }
            case Entity.EntitySkin.Bandolier:
            {
              var team = gameState.teams[player.team.Index()];
              if (team.blackTeam)
              {
                newNickname = "Abs";
              } else
              {
                newNickname = "Mr. X";
              }

              break;
            }
          }
        }

        
        player.nickname = newNickname;
      } else if (nickname == null || nickname.Length == 0) {
        string newName = null;
  #if DEBUG
        for (var i = 0; i < 8; ++i) {
          newName = "P" + (i + 1);
          var unused = true;
          for (var j = 0; j < gameState.playerCount; ++j) {
            var otherPlayer = gameState.players [j];
            if (otherPlayer.nickname == newName) {
              unused = false;
              break;
            }
          }

          if (unused) {
            player.nickname = newName;
            break;
          }
        }
  #endif
      } else {
        var gotName = false;
        var newName = nickname;
        var prefixName = nickname;
        var count = 0;
        if (player.inputID > 0) {
          newName = newName + "("+ player.inputID + ")";
          prefixName = newName;
        }
        
        while(!gotName) {
          var inUse = false;
          for (var j = 0; j < gameState.playerCount; ++j) {
            var otherPlayer = gameState.players [j];
            if (otherPlayer.nickname == newName) {
              inUse = true;
              break;
            }
          }

          if (inUse && count < 10) {
            count++;
            newName = prefixName + "(" + count + ")";
          } else {
            gotName = true;
          }
        }
        
        player.nickname = newName;
      }
    }

    public void RemoveActor(int actorNr, bool allowReconnect) {
      var actor = gameState.GetActor(actorNr);
      if (actor != null) {
        for (var j = 0; j < gameState.playerCount; ++j) {
          var player = gameState.players[j];
          if (player.actorNr == actorNr) {
            RemovePlayer(player, allowReconnect);
            j--;
          }
        }

        gameState.RemoveActorByActorIndex(actor.actorIndex);

        if (actorNr == ownerActorNr) {
          logger.Debug("Owner Actor " + ownerActorNr + " disconnected. Shutting down game");
          Shutdown();
        }
      }
      RemoveReservedPlayersByActorNr(actorNr, allowReconnect);
    }

    public void RemovePlayer(Player player, bool allowReconnect = false) {

      switch (gameState.gameMode) {
        case GameState.GameMode.CustomMatchLobby: {
            CustomMatchLobbyGameMode.RemovePlayer (this, player);
            break;
          }
      }

      if (gameState.inMatch) {
        statTracker.DropPlayer (player.actorNr, player.inputID, gameState.serverTime);
      }

      var entity = gameState.GetEntityByActorNr(player.actorNr, player.inputID);
      if (entity != null) {
        RemoveEntity (entity.id, now: true);
      }

      if (player.aiControlled) {
        aiManager.RemoveAIPlayer (this, player);
      }

      RemoveReservedPlayer(player.playerId, allowReconnect);
      gameState.RemovePlayer(player.playerIndex);
    }

    public void RemovePlayer(int actorNr, int inputId) {
      var player = gameState.GetPlayer(actorNr, inputId);
      if (player != null) {
        RemovePlayer(player);
      }
    }

    public int[] GetTeamPlayerCounts() {
      var blueCount = 0;
      var redCount = 0;
      for (var idx = 0; idx < gameState.playerCount; ++idx) {
        var player = gameState.players[idx];
        if (player.team == Team.Red) {
          redCount++;
        } else if (player.team == Team.Blue) {
          blueCount++;
        }
      }

      return new[] { redCount, blueCount };
    }

    public bool ShouldBackfillPlayerConnections() {
      bool shouldBackfillPlayerConnections = false;
      if (IsRankedMatch()) {
        shouldBackfillPlayerConnections = gameState.gameMode == GameState.GameMode.WaitingForConnections;
      } else if (IsUnrankedMatch()) {
        shouldBackfillPlayerConnections = gameState.gameMode == GameState.GameMode.WaitingForConnections 
          || gameState.gameMode == GameState.GameMode.PostMatch
          || gameState.gameMode == GameState.GameMode.Match
          || gameState.gameMode == GameState.GameMode.NextLevel;
      }

      return shouldBackfillPlayerConnections;
    }

    public bool AcceptingPlayerConnections() {
      var acceptingPlayerConnections = true;
      if (IsMatchmakerMatch ()) {
        acceptingPlayerConnections = gameState.gameMode == GameState.GameMode.WaitingForConnections
        || gameState.gameMode == GameState.GameMode.PostMatch
        || gameState.gameMode == GameState.GameMode.Match
        || gameState.gameMode == GameState.GameMode.NextLevel
        || gameState.gameMode == GameState.GameMode.CustomMatchLobby;
      }
      return acceptingPlayerConnections;
    }

    internal void ShuffleTeams() {
      var playersToList = new List<Player> ();

      for (var i = 0; i < gameState.playerCount; ++i) {
        var player = gameState.players [i];
        if (!player.isSpectator) {
          if (!player.inParty) {

            player.team = Team.Color.None;
            playersToList.Add (player);

          }
        }
      }

      var blueTeamCount = gameState.NumberOfPlayersOnTeam(Team.Blue);
      var redTeamCount = gameState.NumberOfPlayersOnTeam(Team.Red);
      var expectedCountPerTeam = gameState.NumberOfPlayers () / 2;

      var teamEvenCounts = new[] { expectedCountPerTeam - redTeamCount, expectedCountPerTeam - blueTeamCount };
      var teamAssignments = new[] { Team.Red, Team.Blue };

      var count = playersToList.Count;
      for (var playerToAssignIdx = 0; playerToAssignIdx < count; ++playerToAssignIdx) {
        var randomNextPlayerIdx = random.Next (playersToList.Count);
        var player = playersToList[randomNextPlayerIdx];

        var assignmentIdx = playerToAssignIdx % 2;
        if (teamEvenCounts [assignmentIdx] <= 0) {
          assignmentIdx = (playerToAssignIdx + 1) % 2;
        }

        var nextTeam = teamAssignments [assignmentIdx];
        player.team = nextTeam;
        teamEvenCounts [assignmentIdx]--;
        playersToList.RemoveAt (randomNextPlayerIdx);
      }

      AssignQueens ();
    }

    internal bool CanEvenTeams() {
      var canEvenTeams = false;
      var numPlayers = gameState.NumberOfPlayers ();
      var evenNumPlayers = numPlayers % 2 == 0;

      if (evenNumPlayers) {
        var assignedBlueCount = 0;
        var assignedRedCount = 0;
        for (var i = 0; i < gameState.playerCount; ++i) {
          var player = gameState.players [i];
          if (!player.isSpectator) {
            if (player.inParty) {
              if (player.team == Team.Color.Blue) {
                assignedBlueCount++;
              } else if (player.team == Team.Color.Red) {
                assignedRedCount++;
              }
            }
          }
        }

        var unassignedBlueCount = 4 - assignedBlueCount;
        var unassignedRedCount = 4 - assignedRedCount;

        canEvenTeams = unassignedBlueCount > 0 && unassignedRedCount > 0;
      }

      return canEvenTeams;
    }

    internal void MakeTeamsEven() {
      if (CanEvenTeams ()) {
        CancelBackfillPlayerConnections ();

        var blueTeamCount = gameState.NumberOfPlayersOnTeam (Team.Color.Blue);
        var redTeamCount = gameState.NumberOfPlayersOnTeam (Team.Color.Red);
        var teamSize = gameState.NumberOfPlayers () / 2;

        var lighterTeam = Team.Color.None;
        var lighterTeamCount = 0;
        if (blueTeamCount < redTeamCount) {
          lighterTeam = Team.Color.Blue;
          lighterTeamCount = teamSize - blueTeamCount;
        } else if (redTeamCount < blueTeamCount) {
          lighterTeam = Team.Color.Red;
          lighterTeamCount = teamSize - redTeamCount;
        }


        if (lighterTeam != Team.Color.None) {
          var convertedCount = 0;
          for (var i = 0; i < gameState.playerCount; ++i) {
            var player = gameState.players [i];
            if (!player.isSpectator) {
              if (!player.inParty) {

                if (player.team != lighterTeam) {
                  player.team = lighterTeam;
                  convertedCount++;

                  if (convertedCount == lighterTeamCount) {
                    break;
                  }
                }
              }
            }
          }
        }

        AssignQueens ();
      }
    }

    internal void RemoveEntityAfterSeconds(Entity entity, float seconds) {
      entity.serverTimeToRemove = gameState.serverTime + seconds;
    }

    internal void SwitchTeam(int actorNr, int inputID) {
      var player = gameState.GetPlayer (actorNr, inputID);

      if (player == null || player.ready) {
        return;
      }

      var teamToJoin = player.team == Team.Red ? Team.Blue : Team.Red;
      var teamCounts = GetTeamPlayerCounts ();

      if (teamCounts [teamToJoin.Index()] > 3) {
        return;
      }

      if (player.IsQueen) {
        player.type = Entity.EntityType.Runner;
      }

      player.team = teamToJoin;
    }

    internal void SwitchPlayerType(int actorNr, int inputID) {
      var player = gameState.GetPlayer (actorNr, inputID);

      if (player == null || player.ready) {
        return;
      }

      if (player.IsQueen) {
        player.type = Entity.EntityType.Runner;
      } else {
        var teammates = gameState.GetTeammates (player).Where (x => x.type == Entity.EntityType.Queen);
        if (teammates.Count () == 0) {
          player.type = Entity.EntityType.Queen;
        }
      }
    }

    internal Player SpawnPlayer(int actorNr, int inputID, bool skipSpawn = false, bool makeInvincible = true) {
      var player = gameState.GetPlayer(actorNr, inputID);

      if (player != null && player.isSpectator) {
        return player;
      }

      Team.Color team;
      if (player == null) {
        AssignPlayers(actorNr, new[] { inputID });
        player = gameState.GetPlayer(actorNr, inputID);
        if (player == null) {
          return null;
        }
      } else {
        team = player.team;
      }

      if (gameState.gameMode == GameState.GameMode.Tutorial) {
        platform.Assert (gameState.NumberOfHumanMatchPlayers () == 1, "Only one player allowed in tutorial");
        gameState.SetAvailablePlayerClass (player);
      }

      Entity playerEntity;
      if (player != null && player.IsQueen) {
        playerEntity = AddQueenEntity (actorNr, inputID, player.team);
      } else {
        playerEntity = AddRunnerEntity (actorNr, inputID, player.team);
      }

      playerEntity.isPlayerControlled = true;
      playerEntity.simTickSpawned = this.GetServerActor ().simTick;

      var level = gameState.level;
      switch (gameState.gameMode) {
        case GameState.GameMode.Match: 
        case GameState.GameMode.Tutorial: {
            MatchGameMode.RespawnPlayer (this, playerEntity, 0, skipSpawn, makeInvincible);
            break;
          }
      }

      if (gameState.gameMode == GameState.GameMode.Tutorial) {
        skipSpawn = true;
        var currentTutorial = gameState.tutorialLevel;

        if (!currentTutorial.spawnAs.IsNullOrWhitespace ()) {
          var cleanSpawnAs = currentTutorial.spawnAs.ToLower ();
          if (cleanSpawnAs == "sword") {
            ChangeEntityType (playerEntity, Entity.EntityType.Warrior, Attack.Type.Sword);
          } else if (cleanSpawnAs == "morningstar") {
            ChangeEntityType (playerEntity, Entity.EntityType.Warrior, Attack.Type.MorningStar);
          } else if (cleanSpawnAs == "lance") {
            ChangeEntityType (playerEntity, Entity.EntityType.Warrior, Attack.Type.Lance);
          } else if (cleanSpawnAs == "laser") {
            ChangeEntityType (playerEntity, Entity.EntityType.Warrior, Attack.Type.Laser);
          }
        }
      }

      return player;
    }

    internal Entity SpawnAIPlayer(Team.Color teamColor) {
      Entity aiEntity = aiManager.CreateAIEntity (this, teamColor);
      MatchGameMode.RespawnPlayer (this, aiEntity, 0, skipSpawn: false, makeInvincible: true);
      return aiEntity;
    }

    internal Entity SpawnAIPlayer(Player player) {
      Entity aiEntity = aiManager.CreateAIEntity (this, player);
      MatchGameMode.RespawnPlayer (this, aiEntity, 0, skipSpawn: false, makeInvincible: true);
      return aiEntity;
    }

    internal void SpawnAIPlayers() {
      if (gameState.inTutorial) {
        foreach (var team in gameState.teams) {
          // don't spawn ai if we already have one, it can reset on a queen death
          var hasAIPlayer = false;
          for (var idx = 0; idx < gameState.playerCount; ++idx) {
            var player = gameState.players [idx];
            if (player.team == team.color) {
              if (player.aiControlled) {
                hasAIPlayer = true;
                break;
              }
            }
          }

          if (hasAIPlayer) {
            break;
          }

          foreach (var spawnLocation in team.queenSpawnLocations) {
            if (spawnLocation.ai) {
              var aiEntity = SpawnAIPlayer (team.color);
              var agent = (AI.HeuristicAgent.Agent)aiManager.aiAgents [aiEntity.inputID];
              agent.queenConditions = new AI.HeuristicAgent.QueenConditions (spawnLocation.aiObjective, aiManager.random);
              switch (spawnLocation.aiObjective) {
                case AIObjective.Type.Stationary: {
                    agent.idle = true;
                    break;
                  }
              }

              break;
            }
          }

          foreach (var spawnLocation in team.runnerSpawnLocations) {
            if (spawnLocation.ai) {
              var aiEntity = SpawnAIPlayer (team.color);
              var agent = (AI.HeuristicAgent.Agent)aiManager.aiAgents [aiEntity.inputID];
              agent.runnerConditions = new AI.HeuristicAgent.RunnerConditions (spawnLocation.aiObjective, aiManager.random);
              agent.warriorConditions = new AI.HeuristicAgent.WarriorConditions (spawnLocation.aiObjective, aiManager.random);
              switch (spawnLocation.aiObjective) {
                case AIObjective.Type.Stationary: {
                    agent.idle = true;
                    break;
                  }
              }
            }
          }

        }
      }
    }

    internal void WarpPlayerToSpawn(Entity entity, bool grounded, bool skipSpawn) {
      var team = gameState.teams [entity.teamColor.Index()];
      entity.isGrounded = grounded;

      SpawnLocation spawnLocation;
      var level = gameState.level;
      if (level.hiveOpensLeft) {
        if (team.color == Team.Red) {
          entity.facingRight = true;
        }
      } else {
        if (team.color == Team.Blue) {
          entity.facingRight = true;
        }
      }

      if (entity.isQueen) {
        var otherTeamsQueenKills = gameState.teams [team.color.OtherTeamIndex ()].queenKills;
        spawnLocation = team.CurrentQueenSpawn (otherTeamsQueenKills);
        if (skipSpawn) {
          var warpPos = new Vector2 (spawnLocation.pos.x, spawnLocation.pos.y + 2);
          Simulation.ChangeEntityPosition (this, entity, warpPos);
        } else {
          var queenSpawnEntity = gameState.GetEntityByEntityID(spawnLocation.entityId);
          queenSpawnEntity.startSpawnTime = entity.startSpawnTime;
          queenSpawnEntity.respawnTime = entity.respawnTime;

          var warpPos = new Vector2 (spawnLocation.pos.x, spawnLocation.pos.y + 2);
          Simulation.ChangeEntityPosition (this, entity, warpPos);
        }
      } else {
        spawnLocation = team.NextRunnerSpawn(this, entity);
        if (grounded) {
          Simulation.GroundEntity (this, entity, spawnLocation.pos);
        } else {
          Simulation.ChangeEntityPosition (this, entity, spawnLocation.pos);
        }
      }
    }

    internal void SetEndGameState(GameState.WinCondition winCondition, Team.Color team) {
      gameState.matchState.endGameState.winCondition = winCondition;
      gameState.matchState.endGameState.team = team;
      statTracker.currentGame.winCondition = winCondition;
    }

    internal void ResetMatchState() {
      gameState.matchState = GameState.MatchState.Create ();
    }

    public void SetMatchType(MatchType matchType) {
      if (gameState.matchType != matchType) {
        gameState.matchType = matchType;

        switch (gameState.matchType) {
          case MatchType.Custom: {
              StartCustomMatchLobby ();
              break;
            }
        }
      }
      statTracker.matchType = matchType;
    }

    public bool IsMatchmakerMatch() {
      return gameState.matchType == MatchType.Ranked ||
        gameState.matchType == MatchType.Unranked ||
        gameState.matchType == MatchType.Custom;
    }

    public bool IsRankedMatch() {
      return gameState.matchType == MatchType.Ranked;
    }

    public bool IsUnrankedMatch() {
      return gameState.matchType == MatchType.Unranked;
    }

    public bool IsCustomMatch() {
      return gameState.matchType == MatchType.Custom;
    }

    public void Destroy() {
      if (!isClient) {
        if (debugGameRecorder.isRecording) {
          debugGameRecorder.StopRecording ();
        }

        if (debugGameRecorder.isPlaying) {
          debugGameRecorder.StopPlayback (this);
        }
      }
    }

    public void Shutdown() {
      platform.Shutdown();
    }

    public static GameConfigurationSerializer.GameConfiguration LoadGameConfiguration(IPlatform platform) {
      var gameConfiguration = GameConfigurationSerializer.DeserializeFromResource(platform, "GameConfiguration.json");
      Game.gameConfiguration = gameConfiguration;
      return gameConfiguration;
    }

    public void UpdateGameConfiguration(GameConfigurationSerializer.GameConfiguration parameters) {
      logger.Debug ("Updating game configuration");

      gameConfiguration = parameters;
      gameConfiguration.InitializeAttacks ();

      RunnerBrain.UpdateParameters (parameters.runner);
      SnailBrain.UpdateParameters (this, parameters.snail);
      WarriorBrain.UpdateParameters (parameters.warrior);
      QueenBrain.UpdateParameters (parameters.queen);
      BerryBrain.UpdateParameters (parameters.berry);
      LaserShotBrain.UpdateParameters (parameters.laserShot);
      KFP3ShotBrain.UpdateParameters (parameters.kfp3Shot);
      Upgrade.UpdateConfig (parameters.upgrades);
    }
  }
}
