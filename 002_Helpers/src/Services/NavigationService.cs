/*
 * Routes the app's page navigation through one shared Frame held in static state. The Frame setter
 * moves the Navigated and NavigationFailed subscriptions to the new frame. Those events are
 * re-raised as this service's own static events, and failures are logged first. GoBack and
 * GoForward take a player page out of full screen and hide the shell's player video. Navigate
 * hides that video unless the target is the player page, skips repeating the current page with the
 * same parameter, and keeps the back stack at eight entries or fewer.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using VallaTix.Helpers;
using VallaTix.Views;

namespace VallaTix.Services;

public static class NavigationService
{
    private static Frame? _frame;
    /// <summary>
    /// Parameter of the last successful Navigate call, compared against the next call to detect a
    /// repeat.
    /// </summary>
    private static object? _lastParamUsed;
    public static event NavigatedEventHandler? Navigated;
    public static event NavigationFailedEventHandler? NavigationFailed;

    public static object? LastParameterUsed => _lastParamUsed;

    public static Frame Frame
    {
        get
        {
            if (_frame == null)
            {
                RegisterFrameEvents();
            }
            return _frame;
        }
        set
        {
            // Detaching from the old frame first stops it raising this service's events, and
            // assigning the same frame again does not subscribe twice.
            UnregisterFrameEvents();
            _frame = value;
            RegisterFrameEvents();
        }
    }

    public static bool CanGoBack => Frame.CanGoBack;
    public static bool CanGoForward => Frame.CanGoForward;

    private static void LeaveFullScreenIfPlayer()
    {
        if (Frame?.Content is PlayerPage player && player.IsFullScreen)
            player.ExitFullScreen();
    }

    public static bool GoBack()
    {
        if (CanGoBack)
        {
            PerfLog.Mark("NavigationService.GoBack: begin");
            LeaveFullScreenIfPlayer();
            ShellPage.Current?.HidePlayerVideo();
            // Back navigation runs with its transition animation suppressed.
            Frame.GoBack(new SuppressNavigationTransitionInfo());
            PerfLog.Mark("NavigationService.GoBack: Frame.GoBack returned");
            return true;
        }

        return false;
    }

    public static void GoForward()
    {
        if (CanGoForward)
        {
            LeaveFullScreenIfPlayer();
            ShellPage.Current?.HidePlayerVideo();
            Frame.GoForward();
        }
    }

    public static bool Navigate(Type pageType, object? parameter = null, NavigationTransitionInfo? infoOverride = null, bool navigateToSamePage = false, bool forceNavigation = false)
    {
            // HIDE PLAYER BEFORE FRAME CONTENT CHANGES
            if (pageType != typeof(PlayerPage))
            {
                ShellPage.Current?.HidePlayerVideo();
            }
            PerfLog.Mark("Navigate: Frame.Navigate(" + pageType.Name + ") begin");
        Stopwatch frameNavigateSw = Stopwatch.StartNew();

        if (!forceNavigation)
        {
            if (Frame.Content?.GetType() == pageType)
            {
                // Parameters match when both are null or when Equals holds. For example, with the
                // same page type showing parameter 5, asking again with 5 returns false, while
                // asking with 6 goes ahead.
                bool sameParam = (parameter == null && _lastParamUsed == null) || (parameter != null && parameter.Equals(_lastParamUsed));
                if (sameParam)
                {
                    PerfLog.Mark("Navigate: skipped (same page+parameter)");
                    return false;
                }
            }
        }

        // Past the check above, the page or its parameter differs, or the navigation is forced.
        bool result = Frame.Navigate(pageType, parameter, infoOverride);
        if (result)
        {
            // Recorded only when the frame accepted the navigation, so a rejected attempt leaves
            // the repeat check unchanged.
            _lastParamUsed = parameter;
            // The oldest entries go first: with 9 entries, index 0 is removed once, leaving 8.
            while (Frame.BackStack.Count > 8)
                Frame.BackStack.RemoveAt(0);
        }
        PerfLog.Mark("Navigate: Frame.Navigate returned", frameNavigateSw.ElapsedMilliseconds);
        return result;
    }

    public static bool Navigate<T>(object? parameter = null,
        NavigationTransitionInfo? infoOverride = null) where T : Page
    {
        // Uses the default flags, so the same-page and same-parameter skip applies here.
        return Navigate(typeof(T), parameter, infoOverride);
    }

    private static void RegisterFrameEvents()
    {
        if (_frame != null)
        {
            _frame.Navigated += Frame_Navigated;
            _frame.NavigationFailed += Frame_NavigationFailed;
        }
    }

    private static void UnregisterFrameEvents()
    {
        if (_frame != null)
        {
            _frame.Navigated -= Frame_Navigated;
            _frame.NavigationFailed -= Frame_NavigationFailed;
        }
    }

    private static void Frame_NavigationFailed(object sender, NavigationFailedEventArgs e)
    {
        StartupDiagnostics.Log("Navigation failed", e.Exception);
        // The failure is logged before subscribers are told of it.
        NavigationFailed?.Invoke(sender, e);
    }

    private static void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        Navigated?.Invoke(sender, e);
    }
}
