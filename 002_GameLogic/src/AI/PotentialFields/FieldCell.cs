/*
 * Stores a cell's id vector, bounding rect, force vector and scalar value; the constructor and
 * Clone build the vector and rect fields anew from the source's coordinates.
 */
namespace GameLogic.AI.PotentialFields
{
  public class FieldCell : System.ICloneable
  {
    public Math.Vector2 id;
    public Math.Rect size;
    public Math.Vector2 force;
    public double value;

    public FieldCell(Math.Vector2 id, Math.Rect size)
    {
      this.id = new Math.Vector2(id.x, id.y);
      this.size = new Math.Rect(size.min, size.max);
      force = new Math.Vector2();
      value = 0.0;
    }

    public object Clone()
    {
      var clone = new FieldCell(id, size);
      clone.force = new Math.Vector2(force.x, force.y);
      clone.value = value;
      return clone;
    }
  }
}
