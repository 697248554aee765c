/*
 * Lays out text labels beside chart points so that they avoid the plot edge, the marker
 * rectangles, an optional curve test, other labels and each other's leader lines. Place copies the
 * input into a Solver, which groups placeable points into clusters with union-find and gives each
 * point a preferred direction. It then places each cluster either as an evenly spaced fan or one
 * label at a time, ring by ring outward. Repair passes swap labels whose leaders cross and reseat
 * labels still in conflict, and a final sweep drops whatever conflicts remain. Every test reads
 * the shared _slots array, so labels placed earlier constrain the ones placed after them.
 */
using SkiaSharp;

namespace Fast.Chart.Charts;

internal static partial class PointLabelLayout
{
    /// <summary>
    /// Upper bound on repair passes; the loop stops sooner once a pass changes nothing.
    /// </summary>
    private const int RepairPasses = 4;

    // Distances at the render scale. Points whose centres lie within ClusterLink
    // of each other form one cluster.
    private const float ClusterLink = 36f;
    /// <summary>
    /// A cluster of two or more points qualifies for the fan layout when twice its centroid radius
    /// is at most this.
    /// </summary>
    private const float TightDiameter = 26f;

    // Leaders shorter than this are not drawn.
    private const float LeaderMinLength = 12f;
    /// <summary>
    /// Leaders begin this far from the point centre, and a leader that would be no longer than 7.5
    /// px is not drawn at all.
    /// </summary>
    private const float MarkerLeaderStart = 7f;
    /// <summary>
    /// Boxes closer than this are treated as overlapping by Overlaps.
    /// </summary>
    private const float LabelGap = 1f;
    /// <summary>
    /// Added once per counted hit in forced placement; the angle term can add at most π ×
    /// AngleWeight ≈ 44, so one extra hit always outweighs any difference in angle.
    /// </summary>
    private const float ConflictPenalty = 8000f;
    /// <summary>
    /// Cost per radian of deviating from the preferred direction; one 22.5° step (π/8 ≈ 0.393 rad)
    /// adds about 5.5 to a candidate's score.
    /// </summary>
    private const float AngleWeight = 14f;

    /// <summary>
    /// Distances from the point to the near side of the label box, tried smallest first; the first
    /// ring that yields an acceptable spot wins, which keeps labels as close to their points as
    /// possible.
    /// </summary>
    private static readonly float[] Gaps = [8, 14, 22, 32, 44, 58, 74, 92, 112];

    /// <summary>
    /// Returns placements only for the labels that survive, each tagged with its index into points.
    /// curveCrossesRect may be null, in which case the curve test is skipped.
    /// </summary>
    public static PointLabelPlacement[] Place(
        ReadOnlySpan<PointLabelRequest> points,
        SKRect plot,
        ReadOnlySpan<SKRect> markerObstacles,
        Func<SKRect, bool> curveCrossesRect)
    {
        if (points.Length == 0)
            return [];

        // The spans are copied into arrays inside the Solver because a class cannot hold spans.
        return new Solver(points, plot, markerObstacles, curveCrossesRect).Solve();
    }

    private sealed partial class Solver
    {
        /// <summary>
        /// _slots shares indices with _points, and a default Slot means that point has no label
        /// yet.
        /// </summary>
        private readonly PointLabelRequest[] _points;
        private readonly SKRect[] _markers;
        private readonly SKRect _plot;
        private readonly Func<SKRect, bool> _curve;
        private readonly Slot[] _slots;
        /// <summary>
        /// Angle of each point around its cluster centroid, in radians from Atan2; because screen y
        /// grows downward, -π/2 points up.
        /// </summary>
        private readonly float[] _geoAngle;
        private readonly float[] _preferred;
        /// <summary>
        /// Points in the order their clusters were first processed; only the first `placed` entries
        /// are filled.
        /// </summary>
        private readonly int[] _placeOrder;

        internal Solver(
            ReadOnlySpan<PointLabelRequest> points,
            SKRect plot,
            ReadOnlySpan<SKRect> markers,
            Func<SKRect, bool> curve)
        {
            _points = points.ToArray();
            _markers = markers.ToArray();
            _plot = plot;
            _curve = curve;
            _slots = new Slot[points.Length];
            _geoAngle = new float[points.Length];
            _preferred = new float[points.Length];
            _placeOrder = new int[points.Length];
        }

        public PointLabelPlacement[] Solve()
        {
            var n = _points.Length;

            // 1. Cluster by proximity (union-find over placeable points).
            var parent = new int[n];
            // Every point starts as its own root.
            for (var i = 0; i < n; i++) parent[i] = i;

            // Squared distances are compared, which avoids a square root per pair.
            var link = ClusterLink * ClusterLink;
            for (var i = 0; i < n; i++)
            {
                // Unplaceable points never join a cluster and never get a slot, so they never
                // appear in the result.
                if (!Placeable(i)) continue;
                for (var j = i + 1; j < n; j++)
                {
                    if (!Placeable(j)) continue;
                    var dx = _points[i].X - _points[j].X;
                    var dy = _points[i].Y - _points[j].Y;
                    if (dx * dx + dy * dy <= link) Union(parent, i, j);
                }
            }

            // Indexed by cluster root; only roots receive a list.
            var groups = new List<int>[n];
            for (var i = 0; i < n; i++)
            {
                if (!Placeable(i)) continue;
                var r = Find(parent, i);
                (groups[r] ??= []).Add(i);
            }

            // 2. Per cluster: order members by angle around the centroid, choose
            //    preferred directions, then place as a fan or one by one.
            var placed = 0;
            // Union always keeps the smaller index as the root, so clusters are processed in order
            // of their lowest member index.
            for (var root = 0; root < n; root++)
            {
                var members = groups[root];
                if (members is null) continue;

                float cx = 0, cy = 0;
                for (var m = 0; m < members.Count; m++)
                {
                    cx += _points[members[m]].X;
                    cy += _points[members[m]].Y;
                }
                // Centroid of the cluster.
                cx /= members.Count;
                cy /= members.Count;

                var radius = 0f;
                for (var m = 0; m < members.Count; m++)
                {
                    var i = members[m];
                    var dx = _points[i].X - cx;
                    var dy = _points[i].Y - cy;
                    var d = MathF.Sqrt(dx * dx + dy * dy);
                    if (d > radius) radius = d;
                    // Points within 0.5 px of the centroid get angle 0 (pointing right) rather
                    // than an unstable Atan2 of a near-zero vector.
                    _geoAngle[i] = d < 0.5f ? 0 : MathF.Atan2(dy, dx);
                }

                // Sorting by angle with the index as tie-break gives a fixed, deterministic order
                // for the fan and for greedy placement.
                members.Sort(
                    (a, b) =>
                    {
                        var c = _geoAngle[a].CompareTo(_geoAngle[b]);
                        return c != 0 ? c : a.CompareTo(b);
                    });

                // Fan example: three points 5 px from their centroid give radius 5, and 10 <= 26
                // qualifies. Each label then gets an evenly spaced direction of 120°, starting
                // straight up.
                var localFan = members.Count >= 2 && radius * 2f <= TightDiameter;
                if (localFan)
                {
                    var step = MathF.Tau / members.Count;
                    for (var m = 0; m < members.Count; m++)
                    {
                        _preferred[members[m]] = -MathF.PI / 2 + m * step;
                    }
                }
                else if (members.Count == 1)
                {
                    // A lone point prefers a label directly above it.
                    _preferred[members[0]] = -MathF.PI / 2;
                }
                else
                {
                    for (var m = 0; m < members.Count; m++)
                    {
                        // In a spread cluster, each label prefers to point away from the centroid,
                        // which pulls it away from its neighbours.
                        _preferred[members[m]] = _geoAngle[members[m]];
                    }
                }

                // The order is recorded before placement is attempted, so members that fail to get
                // a label still take part in the repair passes.
                for (var m = 0; m < members.Count; m++) _placeOrder[placed++] = members[m];

                // If the fan fails, each member is placed on its own in angular order: first
                // hit-free only, then allowing penalised hits.
                if (!localFan || !TryFan(members))
                {
                    for (var m = 0; m < members.Count; m++)
                    {
                        var i = members[m];
                        // Forced placement can still fail when every angle and gap breaks a hard
                        // constraint; the slot then stays empty and Involved marks it for a later
                        // reseat.
                        if (!TryGreedy(i, false)) TryGreedy(i, true);
                    }
                }
            }

            // 3. Repair: swap labels whose leaders cross, then re-place labels
            //    that are still in conflict.
            for (var pass = 0; pass < RepairPasses; pass++)
            {
                var changed = false;
                for (var i = 0; i < n; i++)
                {
                    // Only pairs in which both labels have a leader can have crossing leaders.
                    if (!_slots[i].Placed || !_slots[i].HasLeader) continue;
                    for (var j = i + 1; j < n; j++)
                    {
                        if (!_slots[j].Placed || !_slots[j].HasLeader) continue;
                        if (!PointLabelGeometry.SegmentsIntersect(
                                _slots[i].X0, _slots[i].Y0, _slots[i].X1, _slots[i].Y1,
                                _slots[j].X0, _slots[j].Y0, _slots[j].X1, _slots[j].Y1))
                            continue;
                        // Exchanging the label positions is tried first, then exchanging offsets;
                        // a swap is kept only if it lowers the total conflict count.
                        if (TrySwap(i, j, false) || TrySwap(i, j, true)) changed = true;
                    }
                }

                // Reseats run in the original placement order.
                for (var p = 0; p < placed; p++)
                {
                    var i = _placeOrder[p];
                    if (TryReseat(i)) changed = true;
                }

                if (!changed) break;
            }

            // 4. Drop labels that still cross a leader or a label, latest placed first.
            for (var p = placed - 1; p >= 0; p--)
            {
                // Working from the latest placement backward, removing a later label can clear an
                // earlier one, because Involved is re-evaluated against the slots that remain.
                var i = _placeOrder[p];
                if (_slots[i].Placed && Involved(i)) _slots[i] = default;
            }

            var count = 0;
            for (var i = 0; i < n; i++)
                if (_slots[i].Placed) count++;

            // Results are written in point index order.
            var result = new PointLabelPlacement[count];
            var w = 0;
            for (var i = 0; i < n; i++)
            {
                if (!_slots[i].Placed) continue;
                var s = _slots[i];
                result[w++] = new PointLabelPlacement(i, s.Box, s.X0, s.Y0, s.X1, s.Y1, s.HasLeader);
            }
            return result;
        }

        /// <summary>
        /// Tries to place a whole tight cluster at once, with one shared gap and one rotation and
        /// the members spaced `step` apart. For each gap, smallest first, eight rotations starting
        /// from straight up are tried in steps of step/8; for 3 members that is 0°, 15°, … 105°.
        /// Nothing is written to _slots unless every member passes every check.
        /// </summary>
        private bool TryFan(List<int> members)
        {
            var count = members.Count;
            var step = MathF.Tau / count;
            // Heap arrays are used because the member count varies.
            Span<SKRect> boxes = new SKRect[count];
            Span<Slot> staged = new Slot[count];

            // Choose one gap for the whole fan.
            for (var g = 0; g < Gaps.Length; g++)
            {
                var gap = Gaps[g];
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    var a = -MathF.PI / 2 + attempt * (step / 8);
                    var ok = true;

                    for (var m = 0; m < count; m++)
                    {
                        var i = members[m];
                        var box = BoxAlong(_points[i].X, _points[i].Y, _points[i].Width, _points[i].Height, a + m * step, gap);
                        boxes[m] = box;
                        // BoxOk sees only labels already committed; the fan members are checked
                        // against each other in the pairwise loop below.
                        if (!BoxOk(i, box, -1)) { ok = false; break; }

                        MeasureLeader(_points[i].X, _points[i].Y, box, out var lx0, out var ly0, out var lx1, out var ly1, out _, out var hasLeader);
                        staged[m] = new Slot { Placed = true, Box = box, X0 = lx0, Y0 = ly0, X1 = lx1, Y1 = ly1, HasLeader = hasLeader };
                    }

                    if (ok)
                    {
                        // The `ok` condition in the loop header ends the outer loop as well,
                        // because the inner break leaves only the slot loop.
                        for (var m = 0; m < count && ok; m++)
                        {
                            var i = members[m];
                            if (LeaderHitsDistantMarker(_points[i].X, _points[i].Y, staged[m].X0, staged[m].Y0, staged[m].X1, staged[m].Y1, staged[m].HasLeader))
                            {
                                ok = false;
                                break;
                            }

                            // During the initial layout the members' own slots are still empty, so
                            // this loop compares them only with labels from earlier clusters.
                            for (var j = 0; j < _slots.Length; j++)
                            {
                                if (!_slots[j].Placed) continue;
                                if (LeaderHits(staged[m], _slots[j].Box) ||
                                    LeaderHits(_slots[j], boxes[m]) ||
                                    LeadersCross(staged[m], _slots[j]))
                                {
                                    ok = false;
                                    break;
                                }
                            }
                        }

                        for (var m = 0; m < count && ok; m++)
                        {
                            // Pairwise checks among the fan's own labels: spacing, leaders running
                            // through sibling boxes, and crossing leaders.
                            for (var n = m + 1; n < count; n++)
                            {
                                if (Overlaps(boxes[m], boxes[n], LabelGap) ||
                                    LeaderHits(staged[m], boxes[n]) ||
                                    LeaderHits(staged[n], boxes[m]) ||
                                    LeadersCross(staged[m], staged[n]))
                                {
                                    ok = false;
                                    break;
                                }
                            }
                        }

                        if (ok)
                        {
                            for (var m = 0; m < count; m++) _slots[members[m]] = staged[m];
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the 16 search directions in each gap ring and keeps, within the first ring that
        /// has one, the hit-free candidate with the lowest score: leader length plus angle
        /// deviation × 14. With allowConflicts it then scans every ring and angle with hits
        /// penalised.
        /// </summary>
        private bool TryGreedy(int index, bool allowConflicts)
        {
            var preferred = _preferred[index];
            Span<float> angles = stackalloc float[16];
            WriteSearchAngles(preferred, angles);

            // Rings outward; in each ring take the best conflict-free candidate.
            for (var g = 0; g < Gaps.Length; g++)
            {
                var best = float.PositiveInfinity;
                var chosen = default(Candidate);
                var any = false;
                for (var a = 0; a < angles.Length; a++)
                {
                    if (!TryCandidate(index, angles[a], Gaps[g], out var c)) continue;
                    // The first pass accepts only candidates with no hits.
                    if (c.Hits != 0) continue;
                    var score = c.Length + AngleDelta(angles[a], preferred) * AngleWeight;
                    if (score < best) { best = score; chosen = c; any = true; }
                }
                if (any) { Commit(index, chosen); return true; }
            }

            // The caller decides whether an imperfect spot is acceptable.
            if (!allowConflicts) return false;

            // Nothing free: take the lowest-scoring spot, with conflicts penalised.
            var bestScore = float.PositiveInfinity;
            var forced = default(Candidate);
            var found = false;
            for (var g = 0; g < Gaps.Length; g++)
            {
                for (var a = 0; a < angles.Length; a++)
                {
                    if (!TryCandidate(index, angles[a], Gaps[g], out var c)) continue;
                    var score = c.Length + AngleDelta(angles[a], preferred) * AngleWeight + c.Hits * ConflictPenalty;
                    if (score < bestScore) { bestScore = score; forced = c; found = true; }
                }
            }

            // found stays false only when every candidate broke a hard constraint.
            if (!found) return false;
            Commit(index, forced);
            return true;
        }

        /// <summary>
        /// Clears the label's own slot so that its old box and leader do not count against it, then
        /// looks for a hit-free spot. On failure the old slot is restored.
        /// </summary>
        private bool TryReseat(int index)
        {
            if (!Involved(index)) return false;

            var old = _slots[index];
            _slots[index] = default;

            if (TryGreedy(index, false))
            {
                // Landing in the same spot (within 0.1 px) reports no change, which lets the
                // repair loop end.
                if (!old.Placed || !SameBox(old.Box, _slots[index].Box)) return true;
                return false;
            }

            _slots[index] = old;
            return false;
        }

        /// <summary>
        /// Moves two labels whose leaders cross. With exchangeOffsets false, each label is centred
        /// where the other's box was; with true, each point takes the other's offset. For example,
        /// if A's label sits at (+20, 0) from A and B's at (0, -30) from B, A's moves to (0, -30)
        /// from A. The new boxes must pass the hard checks, and the pair is restored unless the
        /// total conflicts drop.
        /// </summary>
        private bool TrySwap(int i, int j, bool exchangeOffsets)
        {
            var a = _points[i];
            var b = _points[j];
            SKRect boxA;
            SKRect boxB;

            if (!exchangeOffsets)
            {
                // Exchange the two label positions.
                boxA = Centered(_slots[j].Box.MidX, _slots[j].Box.MidY, a.Width, a.Height);
                boxB = Centered(_slots[i].Box.MidX, _slots[i].Box.MidY, b.Width, b.Height);
            }
            else
            {
                // Each point takes the other's label offset.
                var offAX = _slots[i].Box.MidX - a.X;
                var offAY = _slots[i].Box.MidY - a.Y;
                var offBX = _slots[j].Box.MidX - b.X;
                var offBY = _slots[j].Box.MidY - b.Y;
                boxA = Centered(a.X + offBX, a.Y + offBY, a.Width, a.Height);
                boxB = Centered(b.X + offAX, b.Y + offAY, b.Width, b.Height);
            }

            // Each BoxOk ignores the partner's current slot, because the partner moves too; the
            // two new boxes are checked against each other directly instead.
            if (Overlaps(boxA, boxB, LabelGap) ||
                !BoxOk(i, boxA, j) || !BoxOk(j, boxB, i) ||
                ProposedLeaderHitsMarker(i, boxA) || ProposedLeaderHitsMarker(j, boxB))
                return false;

            var before = CountConflicts();
            var sa = _slots[i];
            var sb = _slots[j];
            CommitBox(i, boxA);
            CommitBox(j, boxB);

            // The improvement must be strict, which rules out swapping the same pair back and
            // forth.
            if (CountConflicts() < before) return true;

            _slots[i] = sa;
            _slots[j] = sb;
            return false;
        }

        /// <summary>
        /// Returns false for hard rejections: a box that fails BoxOk, or a leader across a distant
        /// marker. Softer conflicts with other labels' boxes and leaders are counted in Hits.
        /// </summary>
        private bool TryCandidate(int index, float angle, float gap, out Candidate cand)
        {
            cand = default;
            var p = _points[index];
            var box = BoxAlong(p.X, p.Y, p.Width, p.Height, angle, gap);
            if (!BoxOk(index, box, -1)) return false;

            MeasureLeader(p.X, p.Y, box, out var x0, out var y0, out var x1, out var y1, out var length, out var hasLeader);
            if (LeaderHitsDistantMarker(p.X, p.Y, x0, y0, x1, y1, hasLeader)) return false;

            var hits = CountHits(index, box, x0, y0, x1, y1, hasLeader);
            cand = new Candidate(box, x0, y0, x1, y1, length, hasLeader, hits);
            return true;
        }

        private void Commit(int index, Candidate cand)
        {
            _slots[index] = new Slot
            {
                Placed = true,
                Box = cand.Box,
                X0 = cand.X0, Y0 = cand.Y0, X1 = cand.X1, Y1 = cand.Y1,
                HasLeader = cand.HasLeader,
            };
        }

        /// <summary>
        /// Recomputes the leader for the given box, since the leader depends on where the box sits
        /// relative to its point.
        /// </summary>
        private void CommitBox(int index, SKRect box)
        {
            var p = _points[index];
            MeasureLeader(p.X, p.Y, box, out var lx0, out var ly0, out var lx1, out var ly1, out _, out var hasLeader);
            _slots[index] = new Slot
            {
                Placed = true,
                Box = box,
                X0 = lx0, Y0 = ly0, X1 = lx1, Y1 = ly1,
                HasLeader = hasLeader,
            };
        }

        /// <summary>
        /// Hard constraints on a box. index excludes the label's own slot; ignore excludes one
        /// more, and -1 means none.
        /// </summary>
        private bool BoxOk(int index, SKRect box, int ignore)
        {
            if (!InsidePlot(box)) return false;
            for (var m = 0; m < _markers.Length; m++)
                if (box.IntersectsWith(_markers[m])) return false;
            if (_curve is not null && _curve(box)) return false;

            for (var j = 0; j < _slots.Length; j++)
            {
                if (j == index || j == ignore || !_slots[j].Placed) continue;
                if (Overlaps(box, _slots[j].Box, LabelGap)) return false;
            }
            return true;
        }

        /// <summary>
        /// Each other label can contribute up to three hits: this leader through its box, the two
        /// leaders crossing, and its leader through this box.
        /// </summary>
        private int CountHits(int index, SKRect box, float x0, float y0, float x1, float y1, bool hasLeader)
        {
            var hits = 0;
            for (var j = 0; j < _slots.Length; j++)
            {
                if (j == index || !_slots[j].Placed) continue;
                var other = _slots[j];

                if (hasLeader && PointLabelGeometry.SegmentIntersectsRect(x0, y0, x1, y1, other.Box)) hits++;
                if (hasLeader && other.HasLeader && PointLabelGeometry.SegmentsIntersect(x0, y0, x1, y1, other.X0, other.Y0, other.X1, other.Y1)) hits++;
                if (other.HasLeader && PointLabelGeometry.SegmentIntersectsRect(other.X0, other.Y0, other.X1, other.Y1, box)) hits++;
            }
            return hits;
        }

        /// <summary>
        /// Total of the same three tests over every unordered pair of placed labels; used by
        /// TrySwap to judge whether a swap helps.
        /// </summary>
        private int CountConflicts()
        {
            var hits = 0;
            var n = _slots.Length;
            for (var i = 0; i < n; i++)
            {
                if (!_slots[i].Placed) continue;
                for (var j = i + 1; j < n; j++)
                {
                    if (!_slots[j].Placed) continue;
                    if (LeadersCross(_slots[i], _slots[j])) hits++;
                    if (LeaderHits(_slots[i], _slots[j].Box)) hits++;
                    if (LeaderHits(_slots[j], _slots[i].Box)) hits++;
                }
            }
            return hits;
        }

        /// <summary>
        /// An unplaced but placeable point counts as involved, so TryReseat tries to give it a
        /// label. Box overlaps are not tested here because every placement path in this class
        /// checks them before committing.
        /// </summary>
        private bool Involved(int index)
        {
            if (!_slots[index].Placed) return Placeable(index);

            for (var j = 0; j < _slots.Length; j++)
            {
                if (j == index || !_slots[j].Placed) continue;
                if (LeadersCross(_slots[index], _slots[j])) return true;
                if (LeaderHits(_slots[index], _slots[j].Box) || LeaderHits(_slots[j], _slots[index].Box)) return true;
            }
            return false;
        }

        /// <summary>
        /// Non-finite coordinates or sizes of 1 px or less exclude a point from layout.
        /// </summary>
        private bool Placeable(int index)
        {
            var p = _points[index];
            return float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Width) && float.IsFinite(p.Height) && p.Width > 1 && p.Height > 1;
        }

        /// <summary>
        /// The gap widens every side. For example, a.Right = 10 and b.Left = 10.5 overlap because
        /// 10.5 &lt; 11.
        /// </summary>
        private static bool Overlaps(SKRect a, SKRect b, float gap)
            => a.Left < b.Right + gap && b.Left < a.Right + gap && a.Top < b.Bottom + gap && b.Top < a.Bottom + gap;

        private bool ProposedLeaderHitsMarker(int index, SKRect box)
        {
            var p = _points[index];
            MeasureLeader(p.X, p.Y, box, out var x0, out var y0, out var x1, out var y1, out _, out var hasLeader);
            return LeaderHitsDistantMarker(p.X, p.Y, x0, y0, x1, y1, hasLeader);
        }

        /// <summary>
        /// Markers whose centre lies within ClusterLink of the anchor are skipped, so a leader may
        /// cross markers near its own point but not distant ones.
        /// </summary>
        private bool LeaderHitsDistantMarker(float ax, float ay, float x0, float y0, float x1, float y1, bool hasLeader)
        {
            if (!hasLeader) return false;
            var near = ClusterLink * ClusterLink;

            for (var m = 0; m < _markers.Length; m++)
            {
                var rect = _markers[m];
                var dx = rect.MidX - ax;
                var dy = rect.MidY - ay;
                if (dx * dx + dy * dy <= near) continue;
                if (PointLabelGeometry.SegmentIntersectsRect(x0, y0, x1, y1, rect)) return true;
            }
            return false;
        }

        private static bool LeaderHits(Slot leader, SKRect box)
            => leader.Placed && leader.HasLeader && PointLabelGeometry.SegmentIntersectsRect(leader.X0, leader.Y0, leader.X1, leader.Y1, box);

        private static bool LeadersCross(Slot a, Slot b)
            => a.Placed && b.Placed && a.HasLeader && b.HasLeader && PointLabelGeometry.SegmentsIntersect(
                    a.X0, a.Y0, a.X1, a.Y1,
                    b.X0, b.Y0, b.X1, b.Y1);

        private static bool SameBox(SKRect a, SKRect b)
            => Math.Abs(a.Left - b.Left) < 0.1f && Math.Abs(a.Top - b.Top) < 0.1f &&
               Math.Abs(a.Right - b.Right) < 0.1f && Math.Abs(a.Bottom - b.Bottom) < 0.1f;

        /// <summary>
        /// Box of the given size centred on (cx, cy).
        /// </summary>
        private static SKRect Centered(float cx, float cy, float w, float h)
            => SKRect.Create(cx - w / 2, cy - h / 2, w, h);

        /// <summary>
        /// ext is half the box's extent along the direction, so the side facing the anchor sits
        /// `gap` away. For example, pointing up with w = 40, h = 12 and gap 8 gives ext = 6 and a
        /// centre 14 px above the anchor, so the bottom edge is 8 px above it.
        /// </summary>
        private static SKRect BoxAlong(float ax, float ay, float w, float h, float angle, float gap)
        {
            var dx = MathF.Cos(angle);
            var dy = MathF.Sin(angle);
            var ext = Math.Abs(dx) * w / 2 + Math.Abs(dy) * h / 2;
            var cx = ax + dx * (gap + ext);
            var cy = ay + dy * (gap + ext);
            return SKRect.Create(cx - w / 2, cy - h / 2, w, h);
        }

        // The leader ends where the line from the point to the box centre meets
        // the box edge.
        private static void MeasureLeader(
            float ax, float ay, SKRect box,
            out float x0, out float y0, out float x1, out float y1,
            out float length, out bool hasLeader)
        {
            var bcx = box.MidX;
            var bcy = box.MidY;
            var tx = ax - bcx;
            var ty = ay - bcy;
            var hw = box.Width / 2;
            var hh = box.Height / 2;
            // t scales the vector from the box centre to the anchor until it reaches the nearer of
            // the vertical or horizontal edges; a near-zero component cannot limit t.
            var tMaxX = Math.Abs(tx) < 1e-4f ? float.PositiveInfinity : hw / Math.Abs(tx);
            var tMaxY = Math.Abs(ty) < 1e-4f ? float.PositiveInfinity : hh / Math.Abs(ty);
            var t = Math.Min(tMaxX, tMaxY);

            x1 = bcx + tx * t;
            y1 = bcy + ty * t;
            var dx = x1 - ax;
            var dy = y1 - ay;
            length = MathF.Sqrt(dx * dx + dy * dy);
            // Example: box centre (100, 50) with h = 12 and anchor (100, 64) gives ty = 14, t =
            // 6/14, end (100, 56) and length 8; 8 is not over 12, so no leader is drawn.
            hasLeader = length > LeaderMinLength;

            // Start the leader MarkerLeaderStart px away from the point.
            if (length > MarkerLeaderStart + 0.5f)
            {
                var s = MarkerLeaderStart / length;
                x0 = ax + dx * s;
                y0 = ay + dy * s;
            }
            else
            {
                x0 = ax;
                y0 = ay;
                hasLeader = false;
            }
        }

        /// <summary>
        /// Writes 16 directions: preferred, then +22.5°, -22.5°, +45°, -45°, … up to ±157.5°, then
        /// +180°. The values are not wrapped, because AngleDelta handles wrap-around. angles must
        /// hold at least 16 entries.
        /// </summary>
        private static void WriteSearchAngles(float preferred, Span<float> angles)
        {
            /* Preferred first. Then 22.5 deg steps, one side then the other. */
            angles[0] = preferred;
            const float step = MathF.PI / 8;
            var w = 1;
            for (var k = 1; k <= 8; k++)
            {
                angles[w++] = preferred + k * step;
                if (k < 8) angles[w++] = preferred - k * step;
            }
        }

        /// <summary>
        /// Smallest absolute angle between a and b, in [0, π]. For example, 3.0 and -3.0 differ by
        /// 6.0, which wraps to -0.283 and returns 0.283.
        /// </summary>
        private static float AngleDelta(float a, float b)
        {
            var d = a - b;
            d %= MathF.Tau;
            if (d > MathF.PI) d -= MathF.Tau;
            if (d < -MathF.PI) d += MathF.Tau;
            return Math.Abs(d);
        }

        /// <summary>
        /// Finds the root and then points every node on the path directly at it, which keeps later
        /// lookups short.
        /// </summary>
        private static int Find(int[] parent, int i)
        {
            var r = i;
            while (parent[r] != r) r = parent[r];
            while (parent[i] != r)
            {
                var next = parent[i];
                parent[i] = r;
                i = next;
            }
            return r;
        }

        /// <summary>
        /// The smaller root becomes the parent, so each cluster's root is its lowest index.
        /// </summary>
        private static void Union(int[] parent, int i, int j)
        {
            var a = Find(parent, i);
            var b = Find(parent, j);
            if (a == b) return;
            if (a < b) parent[b] = a;
            else parent[a] = b;
        }
    }

    /// <summary>
    /// Immutable result of one trial spot. Hits counts soft conflicts with labels already placed.
    /// </summary>
    private readonly struct Candidate
    {
        public Candidate(SKRect box, float x0, float y0, float x1, float y1, float length, bool hasLeader, int hits)
        {
            Box = box;
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
            Length = length;
            HasLeader = hasLeader;
            Hits = hits;
        }

        public SKRect Box { get; }
        public float X0 { get; }
        public float Y0 { get; }
        public float X1 { get; }
        public float Y1 { get; }
        public float Length { get; }
        public bool HasLeader { get; }
        public int Hits { get; }
    }

    /// <summary>
    /// Mutable per-point placement state. default means no label, and X0–Y1 are meaningful only
    /// when HasLeader is set.
    /// </summary>
    private struct Slot
    {
        public bool Placed;
        public SKRect Box;
        public float X0, Y0, X1, Y1;
        public bool HasLeader;
    }
}
