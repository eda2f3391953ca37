using System.Collections.Generic;
using UnityEngine;

// A quick hacked up script. This probably doesnt work in all situations but should work for most pixel art.
//
public class Exploder : MonoBehaviour
{
  /// <summary>
  /// Splits the sprite into a 15x15 grid of new sprites, each moving outward from position and
  /// fading over maxDuration.
  /// </summary>
  public void StartExplosion(Vector2 position, Sprite sprite, Color color, bool flipX)
  {
    var numPiecesX = 15;
    var numPiecesY = 15;

    Rect spriteRect = sprite.rect;

    // Integer division: a 64-pixel side gives 4-pixel pieces, so the last 4 pixels of each row and
    // column are never copied.
    int sizeX = (int)(spriteRect.width / numPiecesX); //size of section
    int sizeY = (int)(spriteRect.height / numPiecesY); //size of section

    float startX = 0; //first pixel to start capturing from
    float startY = 0; //first pixel to start capturing from

    float toUnit = 1.0f / sprite.pixelsPerUnit;
    // Half a pixel in world units, so SizeInUnits is half the sprite's size and is used to centre
    // the grid on position.
    float toUnitVec = toUnit * 0.5f;

    Vector2 SizeInUnits = new Vector2(spriteRect.width * toUnitVec, spriteRect.height * toUnitVec);

    for (int y = 0; y < numPiecesY; y++)
    { //iterate through pieces
      startX = 0; //reset to 0
      for (int x = 0; x < numPiecesX; x++)
      {

        //create new sprite
        Rect newSpriteRect = spriteRect;
        newSpriteRect.xMin += startX;
        newSpriteRect.yMin += startY;
        newSpriteRect.xMax = newSpriteRect.xMin + sizeX;
        newSpriteRect.yMax = newSpriteRect.yMin + sizeY;

        Vector2 pivot = Vector2.zero; //you might want to adjust yours

        // Every piece makes a new Sprite, which OnDestroy destroys along with its GameObject.
        Sprite section = Sprite.Create(sprite.texture, newSpriteRect, pivot, sprite.pixelsPerUnit); //create the sprite

        GameObject explosionPart = new GameObject(); //create new GameObject to hold this sprite
        var renderer = explosionPart.AddComponent<SpriteRenderer>();
        renderer.sprite = section;
        renderer.color = color;
        renderer.sortingOrder = 2;
        renderer.flipX = flipX;

        Vector2 pieceInUnitUncentered = new Vector2(startX * toUnit, startY * toUnit);
        Vector2 pieceInUnit = pieceInUnitUncentered - SizeInUnits; // center sprite;
        if (flipX)
        {
          // Mirroring the offset about position matches the flipX on each piece's renderer.
          pieceInUnit.x *= -1.0f;
        }

        Vector2 worldPos = pieceInUnit + position;

        explosionPart.transform.position = worldPos;
        explosionPart.SetActive(true);
        var s = new ExploderParticleState();
        Vector2 velocity = worldPos - position;
        if (velocity.sqrMagnitude == 0)
        {
          // A piece placed exactly on position would otherwise get no velocity.
          velocity = Vector2.up;
        }
        // Dividing by the half-size length makes speed grow with distance from the centre, about
        // the same for every sprite size.
        Vector2 velocityNormal = velocity / SizeInUnits.magnitude;
        s.gameObject = explosionPart;
        s.velocity = velocityNormal * (20.0f + Random.Range(-5.0f, 0.0f));
        s.spriteRenderer = renderer;
        s.color = color;
        this.explosionObjects.Add(s);

        startX += sizeX; //move by x size
      }
      startY += sizeY; //move by y size
    }

  }

  private class ExploderParticleState
  {
    public GameObject gameObject;
    public SpriteRenderer spriteRenderer;
    public Color color;
    public Vector2 velocity;
  }

  private void OnDestroy()
  {
    foreach (var item in this.explosionObjects)
    {
      // Destroy the current sprite
      Destroy(item.spriteRenderer.sprite);
      // Go ahead and destroy temporary game object
      Destroy(item.gameObject);
    }
  }

  List<ExploderParticleState> explosionObjects = new List<ExploderParticleState>();

  public float maxDuration;
  public float runTime;

  void Update()
  {
    runTime += Time.deltaTime;

    if (runTime < maxDuration)
    {
      foreach (var item in this.explosionObjects)
      {
        Vector3 delta = item.velocity * Time.deltaTime;
        item.gameObject.transform.position = item.gameObject.transform.position + delta;
        Color col = item.color;
        // Alpha goes from 1 at start to 0 at maxDuration; after that Update stops moving pieces
        // and leaves them at their last state.
        col.a = 1.0f - this.runTime / this.maxDuration;
        item.spriteRenderer.color = col;
      }
    }
  }

}
