/*
 * Colors a death effect's child particle systems by the owning entity's team when the object
 * starts. It builds two gradients in code and two pairs of endpoint colors, then reads the entity
 * and its team through EntityState. It then visits every child ParticleSystem: the one named
 * BigEmitter gets a random start color between two endpoints, and the one named LittleEmitter gets
 * a gradient for its start color and trails. A black team takes the black values; otherwise Red
 * maps to the gold set and Blue to the blue set.
 */
using UnityEngine;

public class DeathEffectGradients : MonoBehaviour
{
  Gradient blueGrad;
  Gradient goldGrad;

  Color blue1;
  Color blue2;

  Color gold1;
  Color gold2;

 /// <summary>
 /// These are public, so Unity serializes them and they can be assigned in the Inspector; only
 /// black-team entities use them.
 /// </summary>
 public Gradient blackGradient;
 public Color minBlackGradient;
 public Color maxBlackGradient;

 private EntityState entityState;

  // Start is called before the first frame update
  void Start()
  {
    blueGrad = blueGradient();
    goldGrad = goldGradient();

    // Channel values are written as 0–255 integers divided by 255 because Color takes 0–1 floats.
    blue1 = new Color(25.0f / 255.0f, 192.0f / 255.0f, 245.0f / 255.0f, 1.0f);
    blue2 = new Color(58.0f / 255.0f, 76.0f / 255.0f, 246.0f / 255.0f, 1.0f);

    gold1 = new Color(246.0f / 255.0f, 250.0f / 255.0f, 107.0f / 255.0f, 1.0f);
    gold2 = new Color(236.0f / 255.0f, 189.0f / 255.0f, 8.0f / 255.0f, 1.0f);

    entityState = this.GetComponent<EntityState>();
    GameLogic.Entity entity = entityState.entityStateForVisuals;
    GameLogic.Team team = entityState.game.GetEntityTeam(entity);

    // When no entity is bound, the emitters keep their prefab colors.
    if (entity != null)
    {
      var emitters = this.gameObject.GetComponentsInChildren<ParticleSystem>();
      foreach (ParticleSystem emitter in emitters)
      {
        // Particle system modules are structs that forward writes to the owning system, so setting
        // fields on these local copies changes the emitter.
        var main = emitter.main; // module
        var trails = emitter.trails; // module
        // The black-team check comes first, so it overrides the team's color.
        if (team.blackTeam)
        {
          if (emitter.name == "BigEmitter")
          {
            // The two-color MinMaxGradient picks a random color between the two endpoints for each
            // particle.
            main.startColor = new ParticleSystem.MinMaxGradient( minBlackGradient, maxBlackGradient);
          }
          else if (emitter.name == "LittleEmitter")
          {
            main.startColor = blackGradient;
            trails.colorOverTrail = blackGradient;
            trails.colorOverLifetime = blackGradient;
          }
        }
        else
        {
          // Only Red and Blue are handled; any other color, and any emitter with another name,
          // keeps its existing settings.
          switch (team.color)
          {
            case GameLogic.Team.Color.Red:
            if (emitter.name == "BigEmitter")
            {
              main.startColor = new ParticleSystem.MinMaxGradient(gold1, gold2);
            }
            else if (emitter.name == "LittleEmitter")
            {
              main.startColor = goldGrad;


              trails.colorOverTrail = goldGrad;
              trails.colorOverLifetime = goldGrad;
            }
            break;
            case GameLogic.Team.Color.Blue:
            if (emitter.name == "BigEmitter")
            {
              main.startColor = new ParticleSystem.MinMaxGradient(blue1, blue2);
            }
            else if (emitter.name == "LittleEmitter")
            {
              main.startColor = blueGrad;
              trails.colorOverTrail = blueGrad;
              trails.colorOverLifetime = blueGrad;
            }
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Builds a six-key gradient with alpha fixed at 1; times after the last key at 0.82 evaluate to
  /// that key's color.
  /// </summary>
  public Gradient blueGradient()
  {
    var tempGradient = new Gradient();
    var gradientArray = new GradientColorKey[6];
    gradientArray[0].color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    gradientArray[0].time = 0.0f;
    gradientArray[1].color = new Color(124.0f/255.0f, 223.0f/255.0f,1.0f,1.0f);
    gradientArray[1].time = 0.16f;
    gradientArray[2].color = new Color(1.0f, 253.0f/255.0f, 0.0f,1.0f);
    gradientArray[2].time = 0.29f;
    gradientArray[3].color = new Color(250.0f/255.0f , 191.0f/255.0f ,245.0f/255.0f,1.0f);
    gradientArray[3].time = 0.65f;
    gradientArray[4].color = new Color(58.0f/255.0f, 76.0f/255.0f,246.0f/255.0f,1.0f);
    gradientArray[4].time = 0.72f;
  
    gradientArray[5].color = new Color(0.0f, 0.0f, 1.0f, 1.0f);
    gradientArray[5].time = 0.82f;
    var alphaArray = new GradientAlphaKey[2];
    alphaArray[0].alpha = 1.0f;
    alphaArray[0].time = 0.0f;
    alphaArray[1].alpha = 1.0f;
    alphaArray[1].time = 1.0f;

    tempGradient.SetKeys(gradientArray, alphaArray);
    return tempGradient;
  }

  public Gradient goldGradient()
  {
    var tempGradient = new Gradient();
    var gradientArray = new GradientColorKey[6];
    gradientArray[0].color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    gradientArray[0].time = 0.0f;
    // The keys are filled out of index order here, but each of the six still ends up with one
    // color and one time.
    gradientArray[2].color = new Color(254.0f/255.0f, 241.0f/255.0f, 67.0f/255.0f, 1.0f);
    gradientArray[1].time = 0.16f;
    gradientArray[1].color = new Color(1.0f, 173.0f/255.0f, 8.0f/255.0f,1.0f );
    gradientArray[2].time = 0.29f;
    gradientArray[3].color = new Color( 1.0f, 173.0f/255.0f,7.0f/255.0f,1.0f );
    gradientArray[3].time = 0.65f;
    gradientArray[4].color = new Color(251.0f/255.0f, 42.0f/255.0f, 6.0f/255.0f,1.0f ); 
    gradientArray[4].time = 0.72f;
    gradientArray[5].color = new Color(0.0f, 0.0f, 1.0f, 1.0f);
    gradientArray[5].time = 0.82f;
    var alphaArray = new GradientAlphaKey[2];
    alphaArray[0].alpha = 1.0f;
    alphaArray[0].time = 0.0f;
    alphaArray[1].alpha = 1.0f;
    alphaArray[1].time = 1.0f;

    tempGradient.SetKeys(gradientArray, alphaArray);
    return tempGradient;
  }
}
