/*
 * Builds a dungeon's floor as a set of grid cells from its definition, then derives bounds, point
 * tests and wall segments from that set. Rooms are stamped as shapes and chained by corridors in
 * definition order, followed by the branch corridors, an entrance corridor, a wider corridor to
 * the final chamber and the chamber itself. Each layout is built once per id and kept in a static
 * cache. Cell (gx, gz) is centred at local (gx * CellSize, gz * CellSize), and a Vector2's y holds
 * the z coordinate throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    public sealed class DungeonLayout
    {
        /// <summary>
        /// World units per cell side. Fill, Corridor, Contains and Segment all convert between cell
        /// indexes and local units with it.
        /// </summary>
        public const float CellSize = 4f;
        public readonly DungeonDefinition definition;
        public readonly HashSet<Vector2Int> cells = new();
        /// <summary>
        /// Local coordinates relative to definition.Origin, reaching half a cell past the outermost
        /// cell centres so that it covers whole cells.
        /// </summary>
        public readonly Rect localBounds;
        /// <summary>
        /// The Rect's x and y map to world x and z, and the origin's height is ignored.
        /// </summary>
        public Rect WorldBounds => new Rect(localBounds.x + definition.Origin.x, localBounds.y + definition.Origin.z, localBounds.width, localBounds.height);
        /// <summary>
        /// Shared by every caller and keyed by dungeon id. Entries are never removed.
        /// </summary>
        static readonly Dictionary<int, DungeonLayout> cache = new();

        public static DungeonLayout Get(int id)
        {
            if (cache.TryGetValue(id, out var layout)) return layout;
            var d = WorldContent.Dungeon(id);
            // An id with no definition throws, and nothing is cached for it.
            if (d == null) throw new ArgumentOutOfRangeException(nameof(id));
            return cache[id] = new DungeonLayout(d);
        }

        /// <summary>
        /// rooms must be non-empty, because rooms[0] and rooms[^1] are indexed unconditionally. The
        /// bounds are computed last so that they include every corridor and the chamber.
        /// </summary>
        DungeonLayout(DungeonDefinition d)
        {
            definition = d;
            for (var i = 0; i < d.rooms.Length; i++)
            {
                var center = d.rooms[i];
                // Cycles through the three Fill shapes, offset by style so that dungeons with
                // different styles start on different shapes.
                var shape = (i + d.style) % 3;
                // Example: room 2 with style 1 gives radiusX 14 + (14 + 3) % 13 = 18 and shape (2 +
                // 1) % 3 = 2.
                var radiusX = i == 0 ? 14f : 14f + (i * 7 + d.style * 3) % 13;
                // The first room is always 14 by 14. For other rooms with non-negative style,
                // radiusX falls in 14..26 and radiusZ in 13..24.
                var radiusZ = i == 0 ? 14f : 13f + (i * 3 + d.style * 5) % 12;
                Fill(center, radiusX, radiusZ, shape);
                // Links each room to the one before it, so every room is reachable along the
                // chain.
                if (i > 0) Corridor(d.rooms[i - 1], center, 6f);
            }
            // branches is read as pairs of room indexes. An odd trailing entry is ignored by the i
            // + 1 < Length test.
            for (var i = 0; i + 1 < d.branches.Length; i += 2)
                Corridor(d.rooms[d.branches[i]], d.rooms[d.branches[i + 1]], 6f);
            // Entrance corridor from local (0, CellSize), one cell in front of the origin, to the
            // first room.
            Corridor(new Vector2(0, CellSize), d.rooms[0], 6f);
            Corridor(d.rooms[^1], d.chamber, 8f);
            // Shape 0 with equal radii gives a circular chamber.
            Fill(d.chamber, d.chamberRadius, d.chamberRadius, 0);
            var minX = cells.Min(p => p.x) * CellSize - CellSize * .5f;
            var minZ = cells.Min(p => p.y) * CellSize - CellSize * .5f;
            var maxX = cells.Max(p => p.x) * CellSize + CellSize * .5f;
            var maxZ = cells.Max(p => p.y) * CellSize + CellSize * .5f;
            localBounds = Rect.MinMaxRect(minX, minZ, maxX, maxZ);
        }

        void Fill(Vector2 center, float rx, float rz, int shape)
        {
            // Scans the index range covering the shape's bounding box and keeps the cells whose
            // centres pass the shape test. For example, centre (0,0) with rx = rz = 14 scans gx
            // from -4 to 4; gx 3 gives nx = 12/14 and is kept, while gx 4 gives 16/14 and is
            // rejected.
            for (var gx = Mathf.FloorToInt((center.x - rx) / CellSize); gx <= Mathf.CeilToInt((center.x + rx) / CellSize); gx++)
                for (var gz = Mathf.FloorToInt((center.y - rz) / CellSize); gz <= Mathf.CeilToInt((center.y + rz) / CellSize); gz++)
                {
                    var nx = Mathf.Abs(gx * CellSize - center.x) / rx;
                    var nz = Mathf.Abs(gz * CellSize - center.y) / rz;
                    // nx and nz are the cell centre's offsets scaled by the radii, so 1 is the
                    // rim. Shape 2 cuts the square's corners: nx = nz = 0.8 passes the max test
                    // but its sum of 1.6 is rejected.
                    var inside = shape switch
                    {
                        0 => nx * nx + nz * nz <= 1f,     // cúpula elíptica
                        1 => Mathf.Max(nx, nz) <= 1f,     // cámara rectangular
                        _ => Mathf.Max(nx, nz) <= 1f && nx + nz <= 1.5f // plataforma recortada
                    };
                    if (inside) cells.Add(new Vector2Int(gx, gz));
                }
        }

        void Corridor(Vector2 a, Vector2 b, float radius)
        {
            // Samples every half cell along the segment so that consecutive stamps overlap and
            // leave no gaps.
            var steps = Mathf.CeilToInt(Vector2.Distance(a, b) / (CellSize * .5f));
            // Radius 6 gives 2 cells, and so does 8, since both round up to 2.
            var radiusCells = Mathf.CeilToInt(radius / CellSize);
            for (var s = 0; s <= steps; s++)
            {
                // When a equals b, steps is 0 and Max(1, steps) avoids a division by zero, so only
                // a is stamped.
                var p = Vector2.Lerp(a, b, s / (float)Mathf.Max(1, steps));
                var cx = Mathf.RoundToInt(p.x / CellSize);
                var cz = Mathf.RoundToInt(p.y / CellSize);
                for (var x = -radiusCells; x <= radiusCells; x++)
                    for (var z = -radiusCells; z <= radiusCells; z++)
                        if (x * x + z * z <= radiusCells * radiusCells + 1) cells.Add(new Vector2Int(cx + x, cz + z));
            }
        }

        /// <summary>
        /// Measures from the cell centre to the chamber centre in local units with a tolerance of
        /// one unit. It does not check that the cell belongs to the layout.
        /// </summary>
        public bool IsChamber(Vector2Int cell) =>
            Vector2.Distance(new Vector2(cell.x * CellSize, cell.y * CellSize), definition.chamber) <= definition.chamberRadius + 1f;

        public bool Contains(Vector3 world)
        {
            var local = world - definition.Origin;
            // Rounds to the nearest index, so a point counts as inside when it lies within half a
            // cell of a filled cell's centre on both x and z. Height is ignored.
            return cells.Contains(new Vector2Int(Mathf.RoundToInt(local.x / CellSize), Mathf.RoundToInt(local.z / CellSize)));
        }

        /// <summary>
        /// center is in local units, length is in world units, and horizontal means the segment
        /// runs along x.
        /// </summary>
        public readonly struct Wall
        {
            public readonly Vector2 center;
            public readonly float length;
            public readonly bool horizontal;

            public Wall(Vector2 center, float length, bool horizontal)
            {
                this.center = center;
                this.length = length;
                this.horizontal = horizontal;
            }
        }

        // Convierte cada arista exterior de celda en un segmento colisionable, sin
        // repetir muros cuando varias celdas adyacentes forman la misma pared.
        public IEnumerable<Wall> Walls()
        {
            // Keys are (axis, line). Axis 0 holds edges at a fixed x and axis 1 edges at a fixed
            // z, and line is in half-cell units, so cell.x * 2 - 1 is the boundary to its left.
            // Each sorted set holds the cell indexes along that line.
            var edges = new Dictionary<Vector2Int, SortedSet<int>>();
            foreach (var cell in cells)
            {
                // For example, cell (3,5) with no left neighbour adds position 5 to key (0,5).
                if (!cells.Contains(cell + Vector2Int.left)) AddEdge(edges, 0, cell.x * 2 - 1, cell.y);
                if (!cells.Contains(cell + Vector2Int.right)) AddEdge(edges, 0, cell.x * 2 + 1, cell.y);
                if (!cells.Contains(cell + Vector2Int.down)) AddEdge(edges, 1, cell.y * 2 - 1, cell.x);
                if (!cells.Contains(cell + Vector2Int.up)) AddEdge(edges, 1, cell.y * 2 + 1, cell.x);
            }
            foreach (var edge in edges)
            {
                // int.MinValue marks that no run has started yet. Every set holds at least one
                // position, so the final yield always runs.
                var start = int.MinValue;
                var previous = int.MinValue;
                foreach (var position in edge.Value)
                {
                    // Consecutive positions extend the current run, and a gap closes it. For
                    // example, {2,3,4,7} yields runs 2..4 and 7..7.
                    if (start == int.MinValue) start = previous = position;
                    else if (position == previous + 1) previous = position;
                    else
                    {
                        yield return Segment(edge.Key, start, previous);
                        start = previous = position;
                    }
                }
                if (start != int.MinValue) yield return Segment(edge.Key, start, previous);
            }
        }

        static void AddEdge(Dictionary<Vector2Int, SortedSet<int>> edges, int axis, int line, int position)
        {
            var key = new Vector2Int(axis, line);
            if (!edges.TryGetValue(key, out var segment)) edges[key] = segment = new SortedSet<int>();
            segment.Add(position);
        }

        static Wall Segment(Vector2Int key, int start, int end)
        {
            // For example, key (1,11) with run 2..4 gives a centre of 3, a position of (12, 22)
            // and a length of 12. That is the top edge of cells 2..4 in row 5, since 5*4 + 2 = 22.
            var center = (start + end) * .5f;
            return new Wall(key.x == 1
                ? new Vector2(center * CellSize, key.y * CellSize * .5f)
                : new Vector2(key.y * CellSize * .5f, center * CellSize), (end - start + 1) * CellSize, key.x == 1);
        }
    }
}
