/*
 * Turns a list of courses into map pins. It gathers one tee mark at the centre of each tee box and
 * one basket mark for every hole numbered 1 or more. It then joins marks of the same kind that lie
 * within MergeRadius of each other, using a union-find over the mark indexes. Each group becomes
 * one pin at its first mark's position, labelled with every hole in the group. Same compares two
 * built lists, so a caller can tell whether a rebuild changed anything.
 */
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    // Which end of a hole a pin marks. The int values travel on the wire in SG1_Pins.
    public enum MapMark
    {
        Tee,
        Basket
    }

    // One pin on the map: its kind, where it stands and its label.
    public struct MapPin
    {
        public MapMark Kind;
        public V3 Pos;
        public string Name;
    }

    // What a merged course layout marks on the map table: tee boxes, where a hole is played from,
    // and baskets, where it ends. Each merged location stands for every hole that shares it.
    public static class MapPins
    {
        // Merge pins of the same kind that lie within this many metres of each other.
        const float MergeRadius = 1f;

        /// <summary>
        /// One tee or basket of one hole before merging. Box is only filled for tees, and basket
        /// marks leave it at its default.
        /// </summary>
        struct Mark
        {
            public MapMark Kind;
            public V3 Pos;
            public TeeBox Box;
            public int Hole;
            public string CourseName;
        }

        // Pins for a whole merged layout. Wherever marks of the same kind lie close together there
        // is one pin, labelled with every hole that uses it. Courses are read in the order given.
        public static List<MapPin> Build(IList<Course> courses)
        {
            List<MapPin> pins = new List<MapPin>();
            if (courses == null || courses.Count == 0)
            {
                return pins;
            }

            // With one course the course name is dropped: every pin is already that course's.
            bool named = courses.Count > 1;

            // Marks are collected course by course, in the order course.Holes.Values yields each
            // course's holes. That order fixes both the order of the pins and the order of the
            // labels within a pin.
            List<Mark> marks = new List<Mark>();
            for (int c = 0; c < courses.Count; c++)
            {
                Course course = courses[c];
                if (course == null)
                {
                    continue;
                }
                foreach (Hole hole in course.Holes.Values)
                {
                    // A null hole or one numbered below 1 gets no mark at all, so it never shows
                    // on the map.
                    if (hole == null || hole.Number < 1)
                    {
                        continue;
                    }
                    if (hole.HasTee)
                    {
                        // The pin sits at the box centre, but merging tees compares the whole
                        // boxes through Gap, not the centres.
                        marks.Add(new Mark { Kind = MapMark.Tee, Pos = Centre(hole.Tee), Box = hole.Tee, Hole = hole.Number, CourseName = course.Name });
                    }
                    if (hole.HasBasket)
                    {
                        marks.Add(new Mark { Kind = MapMark.Basket, Pos = hole.Origin, Hole = hole.Number, CourseName = course.Name });
                    }
                }
            }

            int n = marks.Count;
            if (n == 0)
            {
                return pins;
            }

            // Union-find: parent[i] == i marks the root of a group, and every mark starts as its
            // own group.
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = i;
            }
            // Every pair is tested, and joining is transitive. Baskets at x = 0, 0.8 and 1.6 all
            // become one pin, even though the two ends are 1.6 m apart.
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (!Close(marks[i], marks[j]))
                    {
                        continue;
                    }
                    int ri = Find(parent, i);
                    int rj = Find(parent, j);
                    if (ri != rj)
                    {
                        // The root of j's group is hung under the root of i's group, so the two
                        // groups become one.
                        parent[rj] = ri;
                    }
                }
            }

            // done is indexed by root. The first i that reaches a root is the lowest index in its
            // group, so the pin takes that mark's kind and position.
            bool[] done = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int root = Find(parent, i);
                if (done[root])
                {
                    continue;
                }
                done[root] = true;

                // One label for every mark merged into this pin, in the order they were read.
                List<string> labels = new List<string>();
                Mark first = marks[i];
                // Starting at i is enough, because i is already the lowest index in this group.
                for (int j = i; j < n; j++)
                {
                    if (Find(parent, j) != root)
                    {
                        continue;
                    }
                    Mark m = marks[j];
                    labels.Add(Label(named, m.CourseName, m.Hole));
                }
                // Pins come out in the order of each group's first mark. Example: marks 0 and 2
                // merged, mark 1 alone, gives the pin for {0,2} and then the pin for {1}.
                pins.Add(new MapPin { Kind = first.Kind, Pos = first.Pos, Name = string.Join(", ", labels.ToArray()) });
            }

            return pins;
        }

        // Whether two pin lists are the same, kind, name and position, in the same order.
        public static bool Same(IList<MapPin> a, IList<MapPin> b)
        {
            // Two nulls, or the very same list, are equal. Positions are compared exactly, so even
            // a tiny float difference makes the lists differ.
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                MapPin x = a[i];
                MapPin y = b[i];
                if (x.Kind != y.Kind || x.Name != y.Name ||
                    x.Pos.X != y.Pos.X || x.Pos.Y != y.Pos.Y || x.Pos.Z != y.Pos.Z)
                {
                    return false;
                }
            }
            return true;
        }

        static string Label(bool nameCourse, string courseName, int hole)
        {
            // Example: hole 3 of a course named North gives "North #3" when courses are named, and
            // "#3" otherwise or when the name is empty.
            string h = Invariant.F("#{0}", hole);
            if (!nameCourse || string.IsNullOrEmpty(courseName))
            {
                return h;
            }
            return courseName + " " + h;
        }

        static V3 Centre(TeeBox box)
        {
            return new V3((box.MinX + box.MaxX) / 2f, box.Y, (box.MinZ + box.MaxZ) / 2f);
        }

        // Horizontal distance between two tee boxes, zero where they touch or overlap.
        static float Gap(TeeBox a, TeeBox b)
        {
            // On each axis this is the space between the boxes, clamped to 0 when their ranges
            // overlap. Y plays no part. Example: a.MaxX = 5 and b.MinX = 5.6 with overlapping Z
            // gives 0.6, which is within 1, so the tees merge.
            float dx = System.Math.Max(0f, System.Math.Max(b.MinX - a.MaxX, a.MinX - b.MaxX));
            float dz = System.Math.Max(0f, System.Math.Max(b.MinZ - a.MaxZ, a.MinZ - b.MaxZ));
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }

        static bool Close(Mark a, Mark b)
        {
            // A tee and a basket never merge, even at the same spot.
            if (a.Kind != b.Kind)
            {
                return false;
            }
            if (a.Kind == MapMark.Tee)
            {
                return Gap(a.Box, b.Box) <= MergeRadius;
            }
            // Baskets are compared by the horizontal distance between their positions.
            return V3.DistXz(a.Pos, b.Pos) <= MergeRadius;
        }

        static int Find(int[] parent, int i)
        {
            // Path halving: each step points i at its grandparent, which shortens later searches.
            // This rewrites parent while the pins are built, but it never changes which root a
            // mark belongs to.
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
    }
}
