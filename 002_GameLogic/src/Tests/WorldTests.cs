/*
 * Checks that World.RemoveDuplicateEntities drops repeated references in place and reports each
 * expectation through testSuite.Check. Each case builds a list from the same two entities in a
 * different repeat pattern. It then expects exactly two entries to remain and those two to differ.
 */
using System.Collections.Generic;

namespace GameLogic.Tests
{
    public static class WorldTests
    {
        public static void Run(TestSuite testSuite)
        {
            TestRemoveDuplicateEntries(testSuite);
        }

        private static void TestRemoveDuplicateEntries(TestSuite testSuite)
        {
            // Two separate instances serve as the only distinct values in every case.
            Entity e1 = new Entity();
            Entity e2 = new Entity();

            List<Entity> testEntities = new List<Entity>() { e1, e2, e1, e2 };
            // No return value is used, so the checks rely on the list being changed in place.
            World.RemoveDuplicateEntities(testEntities);
            testSuite.Check(testEntities.Count == 2, "Entities list has 2 elements");
            // Only the count and distinctness are checked, not which order survives, so any
            // surviving order passes.
            testSuite.Check(testEntities[0] != testEntities[1], "Entities are unique");

            // A duplicate adjacent to its original at the end of the list.
            testEntities = new List<Entity>() { e1, e2, e2 };
            World.RemoveDuplicateEntities(testEntities);
            testSuite.Check(testEntities.Count == 2, "Entities list has 2 elements");
            testSuite.Check(testEntities[0] != testEntities[1], "Entities are unique");

            // A duplicate separated from its original, at both ends.
            testEntities = new List<Entity>() { e2, e1, e2 };
            World.RemoveDuplicateEntities(testEntities);
            testSuite.Check(testEntities.Count == 2, "Entities list has 2 elements");
            testSuite.Check(testEntities[0] != testEntities[1], "Entities are unique");

            // Runs of adjacent duplicates, including four in a row.
            testEntities = new List<Entity>() { e1, e1, e2, e2, e2, e2 };
            World.RemoveDuplicateEntities(testEntities);
            testSuite.Check(testEntities.Count == 2, "Entities list has 2 elements");
            testSuite.Check(testEntities[0] != testEntities[1], "Entities are unique");

            testEntities = new List<Entity>() { e1, e2, e1, e2, e2, e2 };
            World.RemoveDuplicateEntities(testEntities);
            testSuite.Check(testEntities.Count == 2, "Entities list has 2 elements");
            testSuite.Check(testEntities[0] != testEntities[1], "Entities are unique");

            // A fully alternating pattern repeated three times.
            testEntities = new List<Entity>() { e1, e2, e1, e2, e1, e2 };
            World.RemoveDuplicateEntities(testEntities);
            testSuite.Check(testEntities.Count == 2, "Entities list has 2 elements");
            testSuite.Check(testEntities[0] != testEntities[1], "Entities are unique");
        }
    }
}
