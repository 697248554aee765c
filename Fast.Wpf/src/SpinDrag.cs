namespace Fast.Wpf;

/// <summary>Pure math for NumericUpDown hover-then-scrub gestures. It carries no input or
/// state.</summary>
public static class SpinDrag
{
	/// <summary>Vertical travel required before the value arrow scrubs.</summary>
	public const double ActivatePixels = 4;

	/// <summary>Pixels above the activation point that contribute each further step.</summary>
	public const double PixelsPerStep = 8;

	/// <summary>Travel beyond which the drag accelerates.</summary>
	public const double AccelAfterPixels = 48;

	/// <summary>The divisor of the squared overshoot added as acceleration.</summary>
	public const double AccelScale = 128;

	/// <summary>Travel before an in-editor press is classified as a scrub or a
	/// selection.</summary>
	public const double TextActivatePixels = 8;

	/// <summary>
	/// Caps the step count so the int conversion cannot overflow on very long or accelerated drags.
	/// </summary>
	public const int MaxSteps = 100_000;

	/// <summary>Signed step count for a vertical drag. Zero for no travel or travel below
	/// ActivatePixels; positive deltaY is downward motion and yields a decrease.</summary>
	public static int StepsForDeltaY(double deltaY)
	{
		if (!double.IsFinite(deltaY) || deltaY == 0) return 0;
		var up = -deltaY;
		var upward = Math.Abs(up);
		if (upward < ActivatePixels) return 0;
		// Travel is measured from the activation point: 4 px yields one step, 12 px two, 20 px
		// three.
		var progress = upward - ActivatePixels;
		var effective = progress;
		if (progress > AccelAfterPixels)
		{
			var overshoot = progress - AccelAfterPixels;
			// Past 48 px of progress the overshoot is squared; at 80 px progress the overshoot 32
			// adds 8, giving 88 effective and 12 steps.
			effective += overshoot * overshoot / AccelScale;
		}
		var bands = Math.Floor(effective / PixelsPerStep);
		// The first step is granted at activation, so a drag just past the threshold always moves
		// by one.
		if (!double.IsFinite(bands) || bands <= 0) return up > 0 ? 1 : -1;
		if (bands > MaxSteps - 1) bands = MaxSteps - 1;
		var steps = 1 + (int)bands;
		return up > 0 ? steps : -steps;
	}

	/// <summary>True when the drag has reached the same activation threshold the step
	/// path uses.</summary>
	public static bool IsSpinScrub(double deltaY) =>
		double.IsFinite(deltaY) && Math.Abs(deltaY) >= ActivatePixels;

	/// <summary>True for a vertical in-editor gesture: vertical travel at or beyond
	/// TextActivatePixels with vertical dominance.</summary>
	public static bool IsTextScrub(double deltaX, double deltaY)
	{
		if (!double.IsFinite(deltaX) || !double.IsFinite(deltaY)) return false;
		var horizontal = Math.Abs(deltaX);
		var vertical = Math.Abs(deltaY);
		// Vertical must strictly dominate while horizontal wins ties, so a diagonal at equal
		// travel is classified as a selection, never as both.
		return vertical >= TextActivatePixels && vertical > horizontal;
	}

	/// <summary>True for an in-editor press gesture becoming horizontal: horizontal travel
	/// at or beyond TextActivatePixels with horizontal dominance.</summary>
	public static bool IsTextSelection(double deltaX, double deltaY)
	{
		if (!double.IsFinite(deltaX) || !double.IsFinite(deltaY)) return false;
		var horizontal = Math.Abs(deltaX);
		var vertical = Math.Abs(deltaY);
		return horizontal >= TextActivatePixels && horizontal >= vertical;
	}
	/// <summary>The value reached from a drag baseline after the given number of steps, each
	/// gated by the min/max. Zero steps or an unusable increment only normalize the baseline;
	/// stepping stops as soon as a step no longer changes the value.</summary>
	public static double ValueAfterSteps(
		double baseline,
		int steps,
		double increment,
		int decimalPlaces,
		bool useMin,
		double min,
		bool useMax,
		double max)
	{
		// A zero step count or a NaN, infinite or zero increment still returns a normalized
		// baseline so callers get a value within the configured limits.
		if (steps == 0 || !double.IsFinite(increment) || increment == 0)
			return DoubleEdit.Normalize(baseline, decimalPlaces, useMin, min, useMax, max);

		var current = baseline;
		// The whole sign of the drag goes into the per-step increment, so the loop only counts
		// magnitude.
		var direction = increment * Math.Sign(steps);
		var remaining = Math.Abs(steps);
		for (var i = 0; i < remaining; i++)
		{
			var next = DoubleEdit.Step(
				current, direction, decimalPlaces, useMin, min, useMax, max);
			// Stopping once a step no longer changes the value, such as at a limit, avoids up to
			// MaxSteps wasted iterations.
			if (next.Equals(current)) return next;
			current = next;
		}
		return current;
	}

	/// <summary>True while a drag is active and the left button is still down.</summary>
	public static bool ShowsResizeCursor(bool dragActive, bool leftButtonDown) =>
		dragActive && leftButtonDown;

	/// <summary>True when the resize cursor is no longer shown but an override is still
	/// owned or is the resize cursor.</summary>
	public static bool ShouldClearResizeCursor(
		bool dragActive,
		bool leftButtonDown,
		bool ownsOverride,
		bool overrideIsResizeCursor) =>
		ShowsResizeCursor(dragActive, leftButtonDown) == false
			&& (ownsOverride || overrideIsResizeCursor);

	/// <summary>Whether losing mouse capture cancels an active drag. It does not when the
	/// editor holds capture without being the source.</summary>
	public static bool ShouldCancelDragOnLostCapture(
		bool dragActive,
		bool editorIsSource,
		bool editorHasCapture)
	{
		if (!dragActive) return false;
		// Capture moved to the editor from another source is treated as part of the same gesture
		// and does not end the drag.
		if (editorHasCapture && !editorIsSource) return false;
		return true;
	}

	/// <summary>The cursor to restore after a drag: null when the saved cursor is the
	/// vertical resize cursor, otherwise the saved cursor.</summary>
	public static System.Windows.Input.Cursor? RestoredOverrideCursor(
		System.Windows.Input.Cursor? savedDuringDrag) => ReferenceEquals(savedDuringDrag,
			System.Windows.Input.Cursors.SizeNS) ? null : savedDuringDrag;
}
