/*
 * Maps modifier keys and drag distance to an integration gesture, and provides 2D hit tests for
 * point label geometry. Classify is a pure rule chain whose order sets precedence.
 * SegmentsIntersect works through cases in turn: degenerate segments, proper crossings, collinear
 * overlap, then an endpoint landing inside the other segment. SegmentIntersectsRect clips the
 * segment's parameter range against each rectangle edge. The helpers keep no state and widen float
 * inputs to double before computing.
 */
using System;
using SkiaSharp;

namespace Fast.Chart.Charts
{
    public static class IntegrationGestures
    {
        /// <summary>
        /// A move counts as a drag only when its span exceeds this fraction of the view width. For
        /// an 800-wide view, the span must be more than 8.
        /// </summary>
        public const double DragFraction = 0.01;

        public static IntegrationGesture Classify(
            bool ctrl,
            bool shift,
            bool rangeSelection,
            bool ctrlStartsBaseline,
            double span,
            double viewWidth)
        {
            // A non-positive viewWidth never counts as a drag, so the result can only be Split
            // (with Ctrl) or None.
            bool dragged = viewWidth > 0 && span > viewWidth * DragFraction;

            // Ctrl without a drag → split.
            if (ctrl && !dragged)
                return IntegrationGesture.Split;

            // Ctrl-drag → baseline when enabled, regardless of range mode.
            if (ctrl && ctrlStartsBaseline)
                return IntegrationGesture.Baseline;

            // Anything else only triggers on a real drag.
            if (!dragged)
                return IntegrationGesture.None;

            // Range mode, plain drag → time range (Shift: Box).
            if (rangeSelection)
                return shift ? IntegrationGesture.Box : IntegrationGesture.TimeRange;

            // Minimal mode, any drag → baseline.
            return IntegrationGesture.Baseline;
        }
    }

    internal static class PointLabelGeometry
    {
        /// <summary>
        /// Returns true for a proper crossing, a collinear overlap of positive length, or an
        /// endpoint lying strictly inside the other segment. Segments that only share an endpoint
        /// return false.
        /// </summary>
        public static bool SegmentsIntersect(
            float ax, float ay, float bx, float by,
            float cx, float cy, float dx, float dy)
        {
            double x1 = ax, y1 = ay, x2 = bx, y2 = by;
            double x3 = cx, y3 = cy, x4 = dx, y4 = dy;
            // The tolerance is applied to cross products, which scale with segment length times
            // distance, not to raw coordinates.
            const double eps = 1e-4;

            double ux = x2 - x1;
            double uy = y2 - y1;
            double vx = x4 - x3;
            double vy = y4 - y3;
            double aa = ux * ux + uy * uy;
            double bb = vx * vx + vy * vy;

            // Zero-length segment: intersection reduces to a point lying on the other segment.
            if (aa <= 1e-8 && bb <= 1e-8)
            {
                double wx = x1 - x3, wy = y1 - y3;
                return (wx * wx + wy * wy) <= eps * eps;
            }
            if (aa <= 1e-8)
                return PointOnSegment(x1, y1, x3, y3, x4, y4, true);
            if (bb <= 1e-8)
                return PointOnSegment(x3, y3, x1, y1, x2, y2, true);

            double d1 = Cross(x1, y1, x2, y2, x3, y3);
            double d2 = Cross(x1, y1, x2, y2, x4, y4);
            double d3 = Cross(x3, y3, x4, y4, x1, y1);
            double d4 = Cross(x3, y3, x4, y4, x2, y2);

            // Both ends of CD must lie strictly on opposite sides of AB. For AB (0,0)-(2,0) with C
            // (1,-1) and D (1,1), d1 = -2 and d2 = 2.
            bool properAB = (d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps);
            bool properCD = (d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps);
            if (properAB && properCD)
                return true;

            // When all four cross-products vanish the two segments share a line,
            // and only range overlap (strictly beyond a shared endpoint) counts as an intersection.
            if (Math.Abs(d1) <= eps && Math.Abs(d2) <= eps && Math.Abs(d3) <= eps && Math.Abs(d4) <= eps)
                return CollinearOverlap(x1, y1, x2, y2, x3, y3, x4, y4);

            // A near-zero cross product puts that endpoint on the other segment's line. Passing
            // false to PointOnSegment excludes the other segment's ends, so T-junctions count but
            // shared corners do not.
            if (Math.Abs(d1) <= eps && PointOnSegment(x3, y3, x1, y1, x2, y2, false))
                return true;
            if (Math.Abs(d2) <= eps && PointOnSegment(x4, y4, x1, y1, x2, y2, false))
                return true;
            if (Math.Abs(d3) <= eps && PointOnSegment(x1, y1, x3, y3, x4, y4, false))
                return true;
            if (Math.Abs(d4) <= eps && PointOnSegment(x2, y2, x3, y3, x4, y4, false))
                return true;

            return false;
        }

        /// <summary>
        /// Narrows the segment parameter interval [t0, t1] one edge at a time. The segment hits the
        /// rectangle if the interval stays non-empty.
        /// </summary>
        public static bool SegmentIntersectsRect(
            float x1, float y1, float x2, float y2, SKRect rect)
        {
            // Normalising the edges lets flipped rectangles work. Zero-area rectangles are
            // rejected below.
            float left = Math.Min(rect.Left, rect.Right);
            float right = Math.Max(rect.Left, rect.Right);
            float top = Math.Min(rect.Top, rect.Bottom);
            float bottom = Math.Max(rect.Top, rect.Bottom);
            if (right - left <= 0 || bottom - top <= 0)
                return false;

            double dx = x2 - x1;
            double dy = y2 - y1;
            double t0 = 0, t1 = 1;
            if (!Clip(-dx, x1 - left, ref t0, ref t1)) return false;
            if (!Clip(dx, right - x1, ref t0, ref t1)) return false;
            if (!Clip(-dy, y1 - top, ref t0, ref t1)) return false;
            if (!Clip(dy, bottom - y1, ref t0, ref t1)) return false;
            return t0 <= t1;
        }

        /// <summary>
        /// Gives twice the signed area of triangle a-b-c. Its sign tells which side of line ab the
        /// point c is on.
        /// </summary>
        static double Cross(double ax, double ay, double bx, double by, double cx, double cy)
        {
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        /// <summary>
        /// p below 1e-9 means the segment runs parallel to this edge, so it is kept only if it
        /// starts inside. Otherwise p &lt; 0 raises t0 and p &gt; 0 lowers t1. Example: x1 = -5, dx
        /// = 10, left = 0 gives Clip(-10, -5), so r = 0.5 and t0 becomes 0.5.
        /// </summary>
        static bool Clip(double p, double q, ref double t0, ref double t1)
        {
            if (Math.Abs(p) < 1e-9)
                return q >= -1e-9;
            double r = q / p;
            if (p < 0)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        // Overlap is measured along the segments' own axis and must be *strictly beyond* a shared
        // endpoint, so segments that merely meet end to end do not count as intersecting.
        static bool CollinearOverlap(
            double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy)
        {
            // Project onto the segments' dominant axis, so near-vertical segments are compared on y.
            if (Math.Abs(bx - ax) >= Math.Abs(by - ay))
                return OpenRangeOverlap(ax, bx, cx, dx);
            return OpenRangeOverlap(ay, by, cy, dy);
        }

        /// <summary>
        /// Intervals [0,2] and [2,5] give lo = hi = 2, so the result is false. Overlap must be
        /// longer than 1e-4.
        /// </summary>
        static bool OpenRangeOverlap(double a0, double a1, double b0, double b1)
        {
            double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
            double hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
            return hi - lo > 1e-4;
        }

        /// <summary>
        /// Projects p onto ab as a parameter t, checks t against the endpoint rule, then compares
        /// the squared perpendicular distance with a tolerance scaled by the squared length.
        /// </summary>
        static bool PointOnSegment(double px, double py, double ax, double ay, double bx, double by, bool includeEndpoints)
        {
            double vx = bx - ax;
            double vy = by - ay;
            double vv = vx * vx + vy * vy;
            // A segment this short acts as the point a.
            if (vv <= 1e-12)
                return (px - ax) * (px - ax) + (py - ay) * (py - ay) <= 1e-8;
            double t = ((px - ax) * vx + (py - ay) * vy) / vv;
            if (includeEndpoints)
            {
                if (t < -1e-6 || t > 1.0 + 1e-6)
                    return false;
            }
            else if (t <= 1e-6 || t >= 1.0 - 1e-6)
                return false;
            double qx = ax + t * vx;
            double qy = ay + t * vy;
            double ox = px - qx;
            double oy = py - qy;
            return ox * ox + oy * oy <= 1e-8 * Math.Max(1.0, vv);
        }
    }
}
