/*
 * Checks the UI zoom plumbing and two pieces of pure layout arithmetic. It covers UiZoomSync's
 * hook bookkeeping, its overlay decision and its value normalising, then the shared
 * UiZoom.Current's overlay requests and settings loading, the overview strip's row-to-pixel
 * mapping and the zoom badge's placement. Tests that touch UiZoom.Current subscribe inside try and
 * undo every change in finally, because that one instance outlives each test.
 */
using Fast;

namespace LibraryEditor2.Tests.FastCore;

// FastServices.Create attaches the process-wide UiZoom, so these tests do not run beside it.
[Collection("Fast singletons")]
public class ZoomAndOverviewTests
{
    [Fact]
    public void Zoom_sync_hooks_once_and_shows_the_overlay_only_when_pending()
    {
        var sync = new UiZoomSync();
        Action handler = () => { };
        Assert.True(sync.TryHook(handler));
        Assert.False(sync.TryHook(handler));
        sync.Unhook(handler);
        Assert.False(sync.IsHooked);

        // In the starting state an app change is consumed with show true. After PendingOverlay is
        // cleared, show is false and the call sets PendingOverlay back to true.
        Assert.True(sync.TryConsumeAppChange(isLoaded: true, out var show));
        Assert.True(show);
        sync.PendingOverlay = false;
        Assert.True(sync.TryConsumeAppChange(isLoaded: true, out show));
        Assert.False(show);
        Assert.True(sync.PendingOverlay);

        sync.AllowUiZoom = false;
        Assert.False(sync.TryConsumeAppChange(isLoaded: true, out _));

        // Out-of-range values clamp to 0.5 and 2.0, and an in-range 1.234 is snapped to 1.25.
        Assert.Equal(2.0, UiZoomSync.Normalize(3));
        Assert.Equal(0.5, UiZoomSync.Normalize(0.2));
        Assert.Equal(1.25, UiZoomSync.Normalize(1.234));
    }

    [Fact]
    public void Suppressed_local_overlays_request_the_app_wide_one()
    {
        var requests = 0;
        Action onRequest = () => requests++;
        UiZoom.Current.OverlayRequested += onRequest;
        try
        {
            // Unsuppressed, BeginLocalOverlay returns true. Once suppressed it returns false, and
            // the three calls together raise OverlayRequested just once.
            Assert.True(UiZoomSync.BeginLocalOverlay(true));
            UiZoom.Current.SuppressLocalOverlays = true;
            Assert.False(UiZoomSync.BeginLocalOverlay(true));
            Assert.False(UiZoomSync.BeginLocalOverlay(false));
            Assert.Equal(1, requests);
        }
        finally
        {
            UiZoom.Current.SuppressLocalOverlays = false;
            UiZoom.Current.OverlayRequested -= onRequest;
        }
    }

    [Fact]
    public void Zoom_is_read_from_settings_snapped_and_clamped()
    {
        var settings = new MemorySettings();
        settings.SetString("Fast.UiZoom", "1.234");
        var changes = 0;
        Action onChange = () => changes++;
        UiZoom.Current.Changed += onChange;
        try
        {
            UiZoom.Current.AttachSettings(settings);
            Assert.Equal(1.25, UiZoom.Current.Value);
            Assert.Equal(1, changes);
            settings.SetString("Fast.UiZoom", "9");
            UiZoom.Current.AttachSettings(settings);
            Assert.Equal(2.0, UiZoom.Current.Value);
        }
        finally
        {
            UiZoom.Current.AttachSettings(new MemorySettings());
            UiZoom.Current.Changed -= onChange;
        }
    }

    [Fact]
    public void Overview_marks_are_floored_centred_and_clamped_into_the_strip()
    {
        // A 1000-row sheet on a 300-pixel strip gives 0.3 pixels per row, yet a mark is 3 pixels
        // tall. Rows below zero clamp to the top, and rows past the end stop at 297 = 300 − 3.
        var scale = new OverviewScale(1000, 300);
        var (y, height) = scale.Mark(500);
        Assert.Equal(148.65, y, 6);
        Assert.Equal(3, height);
        Assert.Equal((0.0, 3.0), scale.Mark(-5));
        Assert.Equal(297, scale.Mark(5000).Y, 6);
        Assert.Equal((30.0, 30.0), scale.View(100, 199));
        Assert.Equal(1000, scale.RowAt(400));
        Assert.Equal((0.0, 0.0), new OverviewScale(0, 300).View(0, 10));
    }

    [Fact]
    public void Zoom_badge_centres_the_text_at_the_bottom()
    {
        // The numbers fit a text box padded 12 at each side and 6 above and below: 60 + 24 = 84
        // wide, 18 + 12 = 30 high, (400 − 84) / 2 = 158, 300 − 30 − 24 = 246. The text then starts
        // at 158 + 12 = 170 and 246 + 6 = 252.
        var box = ZoomBadgeMetrics.PlaceBottom(400, 300, 60, 18);
        Assert.Equal(new ZoomBadgeMetrics.Box(158, 246, 84, 30, 170, 252), box);
    }
}
