/*
 * Unit tests for ProcessWatch.FocusState.Update, which is given a rule id, two flags and a time in
 * milliseconds, and optionally a window class, a shell flag and a window id. Each call returns
 * true only when the stable focus changes.
 */
using Xunit;

public class FocusStateTests
{
    /// <summary>
    /// Window 1 needs 200 ms from 1000 before Update returns true; window 2, first seen at 1300,
    /// returns true at 1450.
    /// </summary>
    [Fact]
    public void ANewForegroundCountsAfterItsDwellAndANewWindowRestartsIt()
    {
        var state = new ProcessWatch.FocusState();
        Assert.False(state.Update("a", false, false, 1000, windowId: 1));
        Assert.False(state.Update("a", false, false, 1100, windowId: 1));
        Assert.True(state.Update("a", false, false, 1200, windowId: 1));
        Assert.Equal("a", state.focused);

        Assert.False(state.Update("a", false, false, 1300, windowId: 2));
        Assert.False(state.Update("a", false, false, 1400, windowId: 2));
        Assert.True(state.Update("a", false, false, 1450, windowId: 2));
    }

    [Fact]
    public void UnknownInputAndShellTransitionsDropThePendingCandidateAndKeepTheStableFocus()
    {
        var state = new ProcessWatch.FocusState();
        // An unknown foreground also becomes stable 200 ms after it first appears.
        state.Update(null, true, false, 1000);
        Assert.True(state.Update(null, true, false, 1200));

        state.Update("b", false, false, 2000, windowId: 5);
        // The third flag set at 2100 drops candidate b, and the shell-owned TaskSwitcherWnd at
        // 2300 to 2500 drops it again, so b never reaches its dwell.
        Assert.False(state.Update("b", false, true, 2100, windowId: 5));
        Assert.False(state.Update("b", false, false, 2200, windowId: 5));
        Assert.False(state.Update(null, false, false, 2300, "TaskSwitcherWnd", true, 6));
        Assert.False(state.Update(null, false, false, 2500, "TaskSwitcherWnd", true, 6));
        Assert.False(state.Update("b", false, false, 2600, windowId: 5));
        // The stable state set at 1200 is kept: no focused rule and editorFocused true.
        Assert.Null(state.focused);
        Assert.True(state.editorFocused);
    }

    /// <summary>
    /// With the shell flag false, TaskSwitcherWnd becomes focused after the same 200 ms dwell.
    /// </summary>
    [Fact]
    public void AShellClassFromAWindowTheShellDoesNotOwnIsAnOrdinaryCandidate()
    {
        var state = new ProcessWatch.FocusState();
        state.Update("a", false, false, 1000, "TaskSwitcherWnd", false, 1);
        Assert.True(state.Update("a", false, false, 1200, "TaskSwitcherWnd", false, 1));
        Assert.Equal("a", state.focused);
    }
}
