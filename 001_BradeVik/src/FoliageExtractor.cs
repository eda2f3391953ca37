/*
 * Splits a foliage mesh into separate pieces at startup, one per child PolygonCollider2D. For each
 * collider it takes the triangles lying wholly inside the collider's padded bounding box and tags
 * their vertices with bounds data in uv2 and uv3. It then spawns an instance of the loaded Foliage
 * prefab that holds only those triangles, with a box collider of the same bounds. Finally the
 * original mesh is rebuilt from the triangles no collider claimed, and the polygon colliders are
 * destroyed.
 */
using UnityEngine;

public class FoliageExtractor : MonoBehaviour
{
  [Tooltip("Multiplier for the wind force this foliage applies on units passing by.")]
  public float windMultiplier = 1f;
  [Tooltip("Delay (in seconds) between subsequent Box2D queries.")]
  public float windDelay = 0f;

  private GameObject baseGameObject;

  void Start()
  {
    baseGameObject = GameManager.GMInstance.assetSystem.LoadAsset<GameObject> ("Foliage");
    
    // Only the first child MeshFilter is split, and every collider is tested against its vertices.
    PolygonCollider2D[] polygonColliders = gameObject.GetComponentsInChildren<PolygonCollider2D>();
    MeshFilter meshFilter = gameObject.GetComponentInChildren<MeshFilter>();
    Mesh originalMesh = meshFilter.mesh;
    Renderer spriteRenderer = meshFilter.gameObject.GetComponent<Renderer>();

    int[] triangles = originalMesh.triangles;
    Vector3[] vertices = originalMesh.vertices;
    Vector2[] uvs = originalMesh.uv;
    Vector2[] uv2 = new Vector2[vertices.Length];
    Vector2[] uv3 = new Vector2[vertices.Length];
    // Every vertex gets white vertex color, both in the rebuilt mesh and in the pieces.
    Color[] colors = new Color[vertices.Length];
    {
      for (int i = 0; i < colors.Length; ++i)
      {
        colors[i] = Color.white;
      }
    }



    int numTriangles = triangles.Length / 3;
    // trianglesInCollider is scratch space reused for each collider and sized to hold every
    // triangle; triangleInCollider records whether any collider has claimed a triangle.
    int[] trianglesInCollider = new int[numTriangles];
    bool[] triangleInCollider = new bool[numTriangles];
    int numTrianglesInColliders = 0;

    foreach (PolygonCollider2D polygonCollider2D in polygonColliders)
    {
      int trianglesInColliderCount = 0;
      Rect polyBounds = GetBoundingRectFromPoints(polygonCollider2D.points, 0.01f);
      for (int triangleIdx = 0; triangleIdx < numTriangles; ++triangleIdx)
      {
        int j = triangleIdx * 3;
        int v1 = triangles[j];
        int v2 = triangles[j + 1];
        int v3 = triangles[j + 2];
        Vector3 v1Pos = vertices[v1];
        Vector3 v2Pos = vertices[v2];
        Vector3 v3Pos = vertices[v3];
        if (polyBounds.Contains(v1Pos) &&
            polyBounds.Contains(v2Pos) &&
            polyBounds.Contains(v3Pos))
        {
          trianglesInCollider[trianglesInColliderCount++] = triangleIdx;
          // A triangle inside several colliders' bounds goes into each piece but is counted once
          // here, which keeps the remaining-triangle count exact for newTriangles.
          if (!triangleInCollider[triangleIdx])
          {
            triangleInCollider[triangleIdx] = true;
            numTrianglesInColliders++;
          }
        }
      }

      for (int i = 0; i < trianglesInColliderCount; ++i)
      {
        int idx = trianglesInCollider[i] * 3;
        // uv2 and uv3 are indexed per vertex in arrays shared by all colliders, so a vertex used
        // by triangles of several colliders keeps the values of the last collider processed.
        uv2[triangles[idx]].x = polyBounds.max.y;
        uv2[triangles[idx]].y = polyBounds.min.y;
        uv2[triangles[idx + 1]].x = polyBounds.max.y;
        uv2[triangles[idx + 1]].y = polyBounds.min.y;
        uv2[triangles[idx + 2]].x = polyBounds.max.y;
        uv2[triangles[idx + 2]].y = polyBounds.min.y;

        uv3[triangles[idx]].x = polyBounds.center.x;
        uv3[triangles[idx]].y = polyBounds.max.y;
        uv3[triangles[idx + 1]].x = polyBounds.center.x;
        uv3[triangles[idx + 1]].y = polyBounds.max.y;
        uv3[triangles[idx + 2]].x = polyBounds.center.x;
        uv3[triangles[idx + 2]].y = polyBounds.max.y;
      }

      GameObject go = CreateFoliageGO(polyBounds, triangles, vertices, uvs, uv2, uv3, colors, trianglesInCollider, trianglesInColliderCount);
      var goRenderer = go.GetComponent<Renderer>();
      goRenderer.material = spriteRenderer.material;
      goRenderer.sortingLayerID = spriteRenderer.sortingLayerID;
      goRenderer.sortingOrder = spriteRenderer.sortingOrder;
    }

    // Create a new mesh for the in-game sprite that only includes triangles
    // which are not affected by the polygon collider 2D vertices.
    Mesh newMesh = new Mesh();
    // Removed triangles are skipped, but the full vertex array is kept so the existing indices
    // stay valid.
    int[] newTriangles = new int[(numTriangles - numTrianglesInColliders) * 3];
    int  newTriangleCount = 0;
    for (int i = 0; i < numTriangles; ++i)
    {
      if (!triangleInCollider[i])
      {
        int j = i * 3;
        newTriangles[newTriangleCount++] = triangles[j];
        newTriangles[newTriangleCount++] = triangles[j+1];
        newTriangles[newTriangleCount++] = triangles[j+2];
      }
    }
    newMesh.vertices = vertices;
    newMesh.uv = uvs;
    newMesh.colors = colors;
    newMesh.triangles = newTriangles;
    meshFilter.mesh = newMesh;
    // Destroy all of the PolygonCollider2D's
    foreach (PolygonCollider2D polygonCollider2D in polygonColliders)
    {
      Destroy (polygonCollider2D);
    }
  }

  GameObject CreateFoliageGO(Rect boundingRect, int[] triangles, Vector3[] vertices, 
    Vector2[] uvs, Vector2[] uv2, Vector2[] uv3, Color[] colors, int[] trianglesInCollider, int trianglesInColliderCount)
  {
    // The prefab must carry a MeshFilter, a FoliageWaverPlayerMovement and a BoxCollider2D, since
    // their lookups are used without checks.
    GameObject newPolyGO = Object.Instantiate(baseGameObject, transform);

    MeshFilter newMeshFilter = newPolyGO.GetComponent<MeshFilter>();
    FoliageWaverPlayerMovement newFoliageWaverPlayerMovement = newPolyGO.GetComponent<FoliageWaverPlayerMovement>();
    Rigidbody2D newRb2d = newPolyGO.AddComponent<Rigidbody2D>();
    newFoliageWaverPlayerMovement.windMultiplier = windMultiplier;
    // A static Rigidbody2D gives the box collider a body that physics does not move.
    newRb2d.bodyType = RigidbodyType2D.Static;

    // SET UP BOX COLLIDER TO REPLACE POLYGON COLLIDER
    BoxCollider2D newBCol2d = newPolyGO.GetComponent<BoxCollider2D>();
    // The box takes the padded bounds, so it covers the same area the triangles were selected
    // from.
    newBCol2d.offset = boundingRect.center;
    newBCol2d.size = boundingRect.size;

    Mesh newMesh = new Mesh();
    int[] tri = new int[trianglesInColliderCount * 3];

    int primitiveCounter = 0;
    for (int i = 0; i < trianglesInColliderCount; ++i)
    {
      int idx = trianglesInCollider[i] * 3;
      tri[primitiveCounter++] = triangles[idx];
      tri[primitiveCounter++] = triangles[idx + 1];
      tri[primitiveCounter++] = triangles[idx + 2];
    }
    newMesh.vertices = vertices;
    newMesh.uv = uvs;
    newMesh.uv2 = uv2;
    newMesh.uv3 = uv3;
    newMesh.colors = colors;
    newMesh.triangles = tri;
    newMeshFilter.mesh = newMesh;
    return newPolyGO;
  }

  Rect GetBoundingRectFromPoints(Vector2[] points, float padding)
  {
    // Starting at positive and negative infinity lets the first point set both corners; with no
    // points, the result is inverted and contains nothing.
    Vector2 min = Vector2.positiveInfinity;
    Vector2 max = Vector2.negativeInfinity;
    foreach (Vector2 point in points)
    {
      min = Vector2.Min(min, point);
      max = Vector2.Max(max, point);
    }
    // Padding widens the box so that vertices on the outline count as inside; points (0,0) and
    // (2,1) with a padding of 0.01 give a box from (-0.01,-0.01) to (2.01,1.01).
    return Rect.MinMaxRect(min.x - padding, min.y - padding, max.x + padding, max.y + padding);
  }
}
