/*
 * Swept collision tests for the simulation. Box against box grows the target by the mover's size
 * and tests the mover's centre as a ray against the faces (GetTestEdges, then TestEdge). Circle
 * against box splits the grown shape into two stretched boxes and four corner circles, and circle
 * against circle becomes a ray against one circle of summed radius. Hit times are fractions of the
 * move delta passed by ref, so each test only accepts hits earlier than the best so far. Edge data
 * lives in the shared Simulation.Memory scratch array, and each call overwrites it.
 */
using GameLogic.Math;
using GameLogic.Utility.Extensions;

namespace GameLogic.Utility
{
    public static class SimulationUtility
    {
            /// <summary>
            /// Stand-off distance: entry hits are pulled back this far outside the surface, so the
            /// next trace does not start on it.
            /// </summary>
            public const float Epsilon = 0.001f;

            /// <summary>
            /// One face to test. X is the face's coordinate on the tested axis, and RelX/RelY and
            /// DeltaX/DeltaY are the start point and motion in that same axis frame. MinY/MaxY is
            /// the span the crossing must fall in on the other axis, NormalX/NormalY is the outward
            /// direction in that frame, and Normal is the world-space normal reported to callers.
            /// </summary>
            public class test_edge
            {
                public float X;
                public float NormalX;
                public float NormalY;
                public float RelX;
                public float RelY;
                public float DeltaX;
                public float DeltaY;
                public float MinY;
                public float MaxY;
                public Vector2 Normal;

                public test_edge(float X, float NormalX, float NormalY, float RelX, float RelY, float DeltaX, float DeltaY, float MinY, float MaxY, Vector2 Normal)
                {
                    this.X = X;
                    this.NormalX = NormalX;
                    this.NormalY = NormalY;
                    this.RelX = RelX;
                    this.RelY = RelY;
                    this.DeltaX = DeltaX;
                    this.DeltaY = DeltaY;
                    this.MinY = MinY;
                    this.MaxY = MaxY;
                    this.Normal = Normal;

                }

    	        /// <summary>
    	        /// Leaves every field at its default so an entry can exist before being filled.
    	        /// </summary>
    	        public test_edge()
    	        {

    	        }
            }

            /// <summary>
            /// Ignores the two graph nodes and forwards to the trace below.
            /// </summary>
            public static bool Trace(Vector2 p, Vector2 dim, Vector2 testCenter, Vector2 testDim, Quadratic quadratic, ref Vector2 edgeNormalHit, Simulation.Memory memory, GameLogic.zzzAIOld.GraphNode from, GameLogic.zzzAIOld.GraphNode to)
            {
                return Trace(p,dim,testCenter,testDim,quadratic,ref edgeNormalHit,memory);
            }

            /// <summary>
            /// Tests whether the quadratic path, in coordinates relative to p, crosses the test box
            /// grown by dim, and reports the normal of the crossing nearest p. Needs at least six
            /// scratch edges.
            /// </summary>
            public static bool Trace(Vector2 p, Vector2 dim, Vector2 testCenter, Vector2 testDim, Quadratic quadratic, ref Vector2 edgeNormalHit, Simulation.Memory memory)
            {
                // The sum of both sizes, halved below, so each face sits half of each size out
                // from the test centre. Example: dim (2,2) and testDim (4,2) give half extents 3
                // and 2.
                Vector2 testDimHalf = dim + testDim;
                Vector2 rel = testCenter - p;

                // time to test x edges
                var edge =  memory.traceTestEdgeMemory[0];
                // The left and right faces are vertical lines at X, and the path must be inside
                // MinY/MaxY when it crosses them.
                edge.X    = -0.5f * testDimHalf.x + rel.x;
                edge.MinY = -0.5f * testDimHalf.y + rel.y;
                edge.MaxY =  0.5f * testDimHalf.y + rel.y;
                edge.Normal = new Vector2(-1, 0);

                var edge2 = memory.traceTestEdgeMemory[1];
                edge2.X =  0.5f * testDimHalf.x + rel.x;
                edge2.MinY = -0.5f * testDimHalf.y + rel.y;
                edge2.MaxY =  0.5f * testDimHalf.y + rel.y;
                edge2.Normal = new Vector2(1, 0);

                // time to test y edges
                float ye = -0.5f * testDimHalf.y + rel.y;
                float[] yIntercepts = quadratic.CalcXValues(ye);
                var edge3 = memory.traceTestEdgeMemory[2];
                edge3.X = yIntercepts[0]; //up (0, -1)
                edge3.RelY = ye;
                edge3.MinY = -0.5f * testDimHalf.x + rel.x;
                edge3.MaxY =  0.5f * testDimHalf.x + rel.x;
                edge3.Normal = new Vector2(0, -1);

                var edge4 = memory.traceTestEdgeMemory[3];
                edge4.X = yIntercepts[1];
                edge4.RelY = ye;
                edge4.NormalX = -1;
                edge4.NormalY = (0);
                edge4.MinY = -0.5f * testDimHalf.x + rel.x;
                edge4.MaxY =  0.5f * testDimHalf.x + rel.x;
                edge4.Normal = new Vector2(0, -1);


                // The same setup for the face at the larger y.
                ye = 0.5f * testDimHalf.y + rel.y;
                yIntercepts = quadratic.CalcXValues(ye);
                var edge5 = memory.traceTestEdgeMemory[4];
                edge5.X = yIntercepts[0]; //down = 0,1
                edge5.RelY = ye;
                edge5.MinY = -0.5f * testDimHalf.x + rel.x;
                edge5.MaxY =  0.5f * testDimHalf.x + rel.x;
                edge5.Normal = new Vector2(0, 1);

                var edge6 = memory.traceTestEdgeMemory[5];
                edge6.X = yIntercepts[1];
                edge6.RelY = ye;
                edge6.MinY = -0.5f * testDimHalf.x + rel.x;
                edge6.MaxY =  0.5f * testDimHalf.x + rel.x;
                edge6.Normal = new Vector2(0, 1);

                // A leastMag of 0 means no crossing has been recorded yet. A later crossing
                // replaces the normal only when it is closer to p by squared distance.
                bool  hit = false;
                float leastMag = 0;

                for(int i = 0; i < 2; i++)
                {
                    var currentEdge = memory.traceTestEdgeMemory[i];
                    // Vertical faces: evaluate the path's y at the face's x and accept it if it
                    // lies inside the face's y range.
                    float y = quadratic.CalcY(currentEdge.X);
                    if (y <= currentEdge.MaxY && y >= currentEdge.MinY)
                    {
                        Vector2 v = new Vector2(currentEdge.X, y);
                        float sqrMag = v.squareMagnitude;
                        if (leastMag == 0 || sqrMag < leastMag) // prefer closer to base of rect
                        {
                            edgeNormalHit = currentEdge.Normal;
                            leastMag = sqrMag;
                        }
                        hit = true;
                    }
                }

                // CalcXValues leaves both values 0 when the path never reaches ye, so two zero
                // intercepts are treated as no crossing of this face.
                if (edge3.X != 0 || edge4.X != 0)
                {
                    for(int i = 2; i < 4; i++)
                    {
                        var currentEdge = memory.traceTestEdgeMemory[i];
                        // Horizontal faces: the crossing x must lie within the box's x range,
                        // stored in MinY/MaxY.
                        if (currentEdge.X <= currentEdge.MaxY && currentEdge.X >= currentEdge.MinY)
                        {
                            Vector2 v = new Vector2(currentEdge.X, currentEdge.RelY);
                            float sqrMag = v.squareMagnitude;
                            if (leastMag == 0 || sqrMag < leastMag) // prefer closer to base of rect
                            {
                                edgeNormalHit = currentEdge.Normal;
                                leastMag = sqrMag;
                            }
                            hit = true;
                        }
                    }
                }

                if (edge5.X != 0 || edge6.X != 0)
                {
                    for (int i = 4; i < 6; i++)
                    {
                        var currentEdge = memory.traceTestEdgeMemory[i];
                        if (currentEdge.X <= currentEdge.MaxY && currentEdge.X >= currentEdge.MinY)
                        {
                            Vector2 v = new Vector2(currentEdge.X, currentEdge.RelY);
                            float sqrMag = v.squareMagnitude;
                            if (leastMag == 0 || sqrMag < leastMag) // prefer closer to base of rect
                            {
                                edgeNormalHit = currentEdge.Normal;
                                leastMag = sqrMag;
                            }
                            hit = true;
                        }
                    }
                }

                return hit;
            }

             /// <summary>
             /// Parabola y = a·x² + b·x + c, used as a path. Both the vertex and the roots divide
             /// by 2a.
             /// </summary>
             public class Quadratic
            {
                private float a;
                private float b;
                private float c;
                public float maxY;
                public float xInterceptDistance;

                public Quadratic(float a, float b, float c)
                {
                    this.a = a;
                    this.b = b;
                    this.c = c;
                    // y at the vertex x = -b/(2a), which is the highest point when a < 0. Example:
                    // a -1, b 0, c 4 give vertex x 0 and maxY 4.
                    this.maxY = CalcY(-b / (2.0f * a));
                    // The gap between the roots at y 0. For the example above the roots are -2 and
                    // 2, so the gap is 4. If the curve never reaches 0, both roots are 0 and the
                    // gap is 0.
                    float[] xIntercepts = CalcXValues(0);
                    xInterceptDistance = System.Math.Abs(xIntercepts[0] - xIntercepts[1]);
                }

                /// <summary>
                /// Returns f(x + d): expanding a(x+d)² + b(x+d) + c gives the new b and c below,
                /// which moves the curve by -d on x. Example: a 1, b 0, c 0, d 2 give b 4 and c 4,
                /// that is (x+2)².
                /// </summary>
                public Quadratic Translate(float d)
                {
                    float b = 2.0f * this.a * d + this.b;
                    float c = this.a * d * d + this.b * d + this.c;
                    return new Quadratic(a, b, c);
                }

                public float CalcY(float x)
                {
                    return (a * x * x + b * x + c);
                }

                /// <summary>
                /// Solves a·x² + b·x + (c − y) = 0 with the quadratic formula. A negative value
                /// under the root makes Math.Sqrt return NaN, which leaves both entries 0. When a
                /// &lt; 0, xs[0] is the smaller root.
                /// </summary>
                public float[] CalcXValues(float y)
                {
                    float[] xs = new float[2];
                    float discriminant = (float)System.Math.Sqrt(b*b - 4.0f * a * (c - y));
                    if (!float.IsNaN(discriminant))
                    {
                        xs[0] = (-b + discriminant) / (2 * a);
                        xs[1] = (-b - discriminant) / (2 * a);
                    }
                    return xs;
                }
            }

            /*
                rect passed is robot
            */
            public static bool TraceRectEntity(Rect rect, Vector2 rayDelta, Entity testEntity, bool includeExit, ref float T, ref float searchT, ref Vector2 edgeNormalHit, ref bool enteredEdge, Simulation.Memory memory)
            {
                // Traces against the entity at its current position.
                return TraceRectEntity(rect, rayDelta, testEntity, testEntity.pos, includeExit, ref T, ref searchT, ref edgeNormalHit, ref enteredEdge, memory);
            }

            /// <summary>
            /// Picks the test by collider type. A box uses the entity's dim at the given position
            /// plus colliderOffset; any other type is treated as a circle of the entity's radius at
            /// the given position.
            /// </summary>
            public static bool TraceRectEntity(Rect rect, Vector2 rayDelta, Entity testEntity, Vector2 testEntityP, bool includeExit, ref float T, ref float searchT, ref Vector2 edgeNormalHit, ref bool enteredEdge, Simulation.Memory memory)
            {
                if (testEntity.colliderVolume.type == global::GameLogic.Entity.ColliderVolumeType.Box)
                {
                    return TraceRectRect(rect.center, rect.dim, rayDelta, testEntityP + testEntity.colliderOffset, testEntity.dim, includeExit, ref T, ref searchT, ref edgeNormalHit, ref enteredEdge, memory);
                }
                else
                {
                    // The circle is traced against rect moving by -rayDelta, which is the same
                    // relative motion. The resulting normal points from rect toward the circle, so
                    // negating it makes both branches point from the tested entity toward the
                    // moving rect.
                    bool hit = TraceCircleRect(testEntityP, testEntity.radius, -rayDelta, rect, ref T, ref searchT, ref edgeNormalHit, memory);
                    if (hit)
                    {
                        edgeNormalHit = -edgeNormalHit;
                    }

                    return hit;
                }
            }


            /// <summary>
            /// Each accepted face lowers searchT, so a later face only counts if it is crossed
            /// earlier. The normal left in edgeNormalHit therefore belongs to the earliest
            /// crossing. With includeExit, leaving through a face also counts.
            /// </summary>
            public static bool TraceRectRect(Vector2 center, Vector2 dim, Vector2 rayDelta, Vector2 testCenter, Vector2 testDim, bool includeExit, ref float T, ref float searchT, ref Vector2 edgeNormalHit, ref bool enteredEdge, Simulation.Memory memory) 
            {
                GetTestEdges(center, dim, testCenter, testDim, rayDelta, memory.traceTestEdgeMemory);

                bool hit = false;
                for(int i = 0; i < 4; i++)
                {
                    test_edge edge = memory.traceTestEdgeMemory[i];
                    if (TestEdge(edge, includeExit, ref T, ref searchT, ref enteredEdge))
                    {
                        hit = true;
                        edgeNormalHit = edge.Normal;
                    }
                }
                return hit;
            }

            /// <summary>
            /// Fills four edges for the point center − testCenter moving by rayDelta against a box
            /// at the origin grown by both sizes. Edges 0 and 1 are the left and right faces. Edges
            /// 2 and 3 are the +y and −y faces, written with x and y swapped so TestEdge treats
            /// them as vertical. Example: dims (2,2) and (2,2) put the faces at ±2.
            /// </summary>
            internal static void GetTestEdges(Vector2 center, Vector2 dim, Vector2 testCenter, Vector2 testDim, Vector2 rayDelta, test_edge[] edges)
            {
                Vector2 testDimHalf = dim + testDim;
                Vector2 rel = center - testCenter;

                // time to test x edges
                var edge = edges[0];
                edge.X = -0.5f * testDimHalf.x;
                edge.NormalX = -1;
                edge.NormalY = (0);
                edge.RelX = rel.x;
                edge.RelY = rel.y;
                edge.DeltaX = rayDelta.x;
                edge.DeltaY = rayDelta.y;
                edge.MinY = -0.5f * testDimHalf.y;
                edge.MaxY = 0.5f * testDimHalf.y;
                edge.Normal = new Vector2(-1,0);

                var edge2 = edges[1];
                edge2.X = 0.5f * testDimHalf.x;
                edge2.NormalX = 1;
                edge2.NormalY = (0);
                edge2.RelX = rel.x;
                edge2.RelY = rel.y;
                edge2.DeltaX = rayDelta.x;
                edge2.DeltaY = rayDelta.y;
                edge2.MinY = -0.5f * testDimHalf.y;
                edge2.MaxY = 0.5f * testDimHalf.y;
                edge2.Normal = new Vector2(1,0);

                // time to test y edges
                var edge3 = edges[2];
                // In the swapped frame X is the face's y, RelX/DeltaX are the y start and motion,
                // NormalX is the outward sign on that axis, and Normal gives the world direction.
                edge3.X = 0.5f * testDimHalf.y;
                edge3.NormalX = 1;
                edge3.NormalY = (0);
                edge3.RelX = rel.y;
                edge3.RelY = rel.x;
                edge3.DeltaX = rayDelta.y;
                edge3.DeltaY = rayDelta.x;
                edge3.MinY = -0.5f * testDimHalf.x;
                edge3.MaxY = 0.5f * testDimHalf.x;
                edge3.Normal = new Vector2(0,1);
                
                var edge4 = edges[3];
                edge4.X = -0.5f * testDimHalf.y;
                edge4.NormalX = -1;
                edge4.NormalY = (0);
                edge4.RelX = rel.y;
                edge4.RelY = rel.x;
                edge4.DeltaX = rayDelta.y;
                edge4.DeltaY = rayDelta.x;
                edge4.MinY = -0.5f * testDimHalf.x;
                edge4.MaxY = 0.5f * testDimHalf.x;
                edge4.Normal = new Vector2(0,-1);
            }

            /// <summary>
            /// Tests one face in its own frame. The path RelX + DeltaX·t reaches X at t = (X −
            /// RelX)/DeltaX, and the crossing counts when t is in [0, searchT) and the other
            /// coordinate is in [MinY, MaxY]. A DeltaX of zero moves parallel to the face and never
            /// hits.
            /// </summary>
            internal static bool TestEdge(test_edge Edge, bool includePassiveEdge, ref float tCurr, ref float searchT, ref bool enteredEdge)
            {
                bool hit = false;
                if (Edge.DeltaX != 0)
                {
                    float tVal = (Edge.X - Edge.RelX) / Edge.DeltaX;
                    float y = Edge.RelY + Edge.DeltaY * tVal;
                    if (tVal >= 0 && tVal < searchT && y >= Edge.MinY && y <= Edge.MaxY)
                    {
                        // A non-negative dot with the outward normal means the path leaves through
                        // this face. That exit counts only when includePassiveEdge is set, and
                        // enteredEdge is cleared either way.
                        float dot = Edge.NormalX * Edge.DeltaX + Edge.NormalY * Edge.DeltaY;
                        if (dot >= 0)
                        {
                            enteredEdge = false;
                            if (includePassiveEdge)
                            {
                                tCurr = tVal;
                                searchT = tCurr;
                                hit = true;
                            }
                        }
                        else
                        {
                            // On entry, searchT keeps the exact crossing time while tCurr is
                            // pulled back Epsilon outside the face. Example: X −1, RelX −3, DeltaX
                            // 4 give t 0.5, backed off to (−1 − 0.001 + 3)/4 = 0.49975. The clamp
                            // stops a start within Epsilon of the face from producing a negative
                            // time.
                            searchT = tVal;
                            float xRes = Edge.RelX + Edge.DeltaX * tVal;
                            if (System.Math.Abs(xRes - Edge.X) <= Epsilon)
                            {
                                tVal = (Edge.X + Epsilon * Edge.NormalX - Edge.RelX) / Edge.DeltaX; // in case we are at the stop point, move us off the edge
                            }
                            tCurr = System.Math.Max(0.0f, tVal);
                            enteredEdge = true;
                            hit = true;
                        }
                    }
                }

                return hit;
            }

            /// <summary>
            /// Solves |offset + t·rayDelta|² = radius², that is deltaSqMag·t² + b·t + (a − c) = 0,
            /// and takes the smaller root as the entry time. Only a positive discriminant counts,
            /// so tangents miss, and a start inside the circle gives a negative root and no hit.
            /// tCurr is both the limit and the result.
            /// </summary>
            public static bool TraceRayCircle(Vector2 p, Vector2 rayDelta, Vector2 circleCenter, float radius, ref float tCurr)
            {
                Vector2 offset = p - circleCenter;
                float a = offset.squareMagnitude;
                float c = radius * radius;

                float deltaSqMag = rayDelta.squareMagnitude;

                float b = 2.0f * Vector2.Dot(offset, rayDelta);
                float d = a - c;

                double discriminant = b * b - (4.0f * deltaSqMag * d);

                if (discriminant > 0)
                {
                    float sqrt = (float)System.Math.Sqrt(discriminant);
                    float A = (-b - sqrt) / (2.0f * deltaSqMag);

                    // Example: p (0,0), rayDelta (10,0), centre (5,0), radius 1 give a 25, b −100
                    // and discriminant 400, so A = (100 − 20)/200 = 0.4, the point (4,0).
                    if (A >= 0 && A < tCurr)
                    {
                        float r = radius + Epsilon; //need to force hit to be greater, so we get the CircleCircle kind of intersection and not a Normal() = 0 hit
                        float r2 = r*r;

                        // Redoes the root with radius + Epsilon, which gives about 0.3999 in the
                        // example, so the stop point is just outside. A discriminant that is not
                        // positive gives time 0.
                        d = a - r2; //uses a
                        discriminant = b * b - (4.0f * deltaSqMag * d);
                        if (discriminant > 0)
                        {
                            sqrt = (float)System.Math.Sqrt(discriminant);
                            tCurr = (-b - sqrt) / (2.0f * deltaSqMag);
                        }
                        else
                        {
                            tCurr = 0;
                        }

                        tCurr = System.Math.Max(0f,tCurr);

                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// The normal runs from B's centre to A's centre at the hit time, as a unit vector.
            /// </summary>
            public static bool TraceCircleCircle(Vector2 circleACenter, float circleARadius, Vector2 delta, Vector2 circleBCenter, float circleBRadius, ref float tCurr, ref Vector2 contactNormal, Simulation.Memory memory)
            {
                float minkowskiR = circleBRadius + circleARadius;
                if (TraceRayCircle(circleACenter, delta, circleBCenter, minkowskiR, ref tCurr))
                {
                    Vector2 p = circleACenter + delta * tCurr;
                    contactNormal = (p - circleBCenter).normalized;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A box grown by a radius, described as a rounded rectangle: the box stretched
            /// sideways, the box stretched vertically, and four corner circles. Their union is
            /// every point within the radius of the box.
            /// </summary>
            public struct CircleRectTraceObjectForMinkowski
            {
                public Rect horzBox;
                public Rect vertBox;
                public float circleRadii;
                public Vector2 circle1Center;
                public Vector2 circle2Center;
                public Vector2 circle3Center;
                public Vector2 circle4Center;
            }

            public static CircleRectTraceObjectForMinkowski GetCircleRectTraceObjectForMinkowski(Rect colliderRect, float radius)
            {
                Rect horzBox = new Rect(new Vector2(colliderRect.min.x - radius, colliderRect.min.y), new Vector2(colliderRect.max.x + radius, colliderRect.max.y));
                Rect vertBox = new Rect(new Vector2(colliderRect.min.x         , colliderRect.min.y - radius), new Vector2(colliderRect.max.x,              colliderRect.max.y + radius));
                // Corner order: min, (max.x, min.y), max, (min.x, max.y).
                Vector2 circle1Center = colliderRect.min;
                Vector2 circle2Center = new Vector2(colliderRect.max.x, colliderRect.min.y);
                Vector2 circle3Center = colliderRect.max;
                Vector2 circle4Center = new Vector2(colliderRect.min.x, colliderRect.max.y);

                return new CircleRectTraceObjectForMinkowski() { 
                    horzBox = horzBox, 
                    vertBox = vertBox,
                    circleRadii = radius,
                    circle1Center = circle1Center,
                    circle2Center = circle2Center,
                    circle3Center = circle3Center,
                    circle4Center = circle4Center
                };
            }

            /// <summary>
            /// Touching circles count, because the squared distances are compared with &lt;=.
            /// </summary>
            public static bool IntersectsCircleCircle(Vector2 centerA, float radiusA, Vector2 centerB, float radiusB)
            {
                float r = (radiusA + radiusB);
                Vector2 normal = centerA - centerB;
                float magSqr = normal.squareMagnitude;

                if (magSqr <= r * r)
                {
                    return true;
                }
                    
                return false;
            }

            /// <summary>
            /// The circle overlaps the box when its centre lies in any of the six parts of the
            /// grown shape. The first part found returns true.
            /// </summary>
            public static bool IntersectsCircleAABB(Rect rect, Vector2 center, float radius)
            {
                CircleRectTraceObjectForMinkowski minkowskiObject = SimulationUtility.GetCircleRectTraceObjectForMinkowski(rect, radius);
                if (center.InsideCircle(minkowskiObject.circle1Center, minkowskiObject.circleRadii))
                {
                    return true;
                }
                else if (center.InsideCircle(minkowskiObject.circle2Center, minkowskiObject.circleRadii))
                {
                    return true;
                }
                else if (center.InsideCircle(minkowskiObject.circle3Center, minkowskiObject.circleRadii))
                {
                    return true;
                }
                else if (center.InsideCircle(minkowskiObject.circle4Center, minkowskiObject.circleRadii))
                {
                    return true;
                }
                else if (minkowskiObject.horzBox.PointInside(center))
                {
                    return true;
                }
                else if (minkowskiObject.vertBox.PointInside(center))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Corner circles are tested first, and each accepted corner lowers tCurr, so the last
            /// corner hit is the earliest. The four flat faces follow as entry-only edges; they are
            /// bounded by searchT rather than tCurr and overwrite contactNormal when they hit.
            /// </summary>
            public static bool TraceCircleRect(Vector2 center, float radius, Vector2 rayDelta, Rect colliderRect, ref float tCurr, ref float searchT, ref Vector2 contactNormal, Simulation.Memory memory)
            {
                CircleRectTraceObjectForMinkowski minkowskiObject = SimulationUtility.GetCircleRectTraceObjectForMinkowski(colliderRect, radius);

                bool hit = false;
                bool enteredEdge = false;
                Vector2 circleCenterHit = Vector2.zero;
                if (TraceRayCircle(center, rayDelta, minkowskiObject.circle1Center, minkowskiObject.circleRadii, ref tCurr))
                {
                    hit = true;
                    circleCenterHit = minkowskiObject.circle1Center;
                }

                if (TraceRayCircle(center, rayDelta, minkowskiObject.circle2Center, minkowskiObject.circleRadii, ref tCurr))
                {
                    hit = true;
                    circleCenterHit = minkowskiObject.circle2Center;
                }
                if (TraceRayCircle(center, rayDelta, minkowskiObject.circle3Center, minkowskiObject.circleRadii, ref tCurr))
                {
                    hit = true;
                    circleCenterHit = minkowskiObject.circle3Center;
                }
                if (TraceRayCircle(center, rayDelta, minkowskiObject.circle4Center, minkowskiObject.circleRadii, ref tCurr))
                {
                    hit = true;
                    circleCenterHit = minkowskiObject.circle4Center;
                }

                if (hit)
                {
                    // Corner normal: from the corner to the centre's position at tCurr, made unit
                    // length.
                    Vector2 collisionPoint = center + rayDelta * tCurr;
                    Vector2 normal = collisionPoint - circleCenterHit;
                    float mag = normal.magnitude;
                    contactNormal = normal.normalized;
                }

                // A zero-size rect at the circle centre, so GetTestEdges treats the centre as a
                // point.
                Rect mockRect = Rect.RectDimCenter(Vector2.zero, center);
                // Only the sides of the sideways-stretched box and the top and bottom of the
                // vertical one are tested, since those are the flat parts of the outline. The
                // corner circles cover their ends.
                GetTestEdges(mockRect.center, mockRect.dim, minkowskiObject.horzBox.center, minkowskiObject.horzBox.dim, rayDelta, memory.traceTestEdgeMemory);
                // edges aliases the shared scratch array, so edges[0] and edges[1] are tested
                // before the second GetTestEdges call overwrites them.
                var edges = memory.traceTestEdgeMemory;

                if (TestEdge(edges[0], false, ref tCurr, ref searchT, ref enteredEdge))
                {
                    contactNormal = edges[0].Normal;
                    hit = true;
                }
                if (TestEdge(edges[1], false, ref tCurr, ref searchT, ref enteredEdge))
                {
                    contactNormal = edges[1].Normal;
                    hit = true;
                }

                GetTestEdges(mockRect.center, mockRect.dim, minkowskiObject.vertBox.center, minkowskiObject.vertBox.dim, rayDelta, memory.traceTestEdgeMemory);

                if (TestEdge(edges[2], false, ref tCurr, ref searchT, ref enteredEdge))
                {
                    contactNormal = edges[2].Normal;
                    hit = true;
                }
                if (TestEdge(edges[3], false, ref tCurr, ref searchT, ref enteredEdge))
                {
                    contactNormal = edges[3].Normal;
                    hit = true;
                }
    
                return hit;
            }
    }
}
