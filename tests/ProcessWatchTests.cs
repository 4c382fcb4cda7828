/*
 * End-to-end tests that start ProcessWatch under mono through Desktop, write one JSON config line
 * to its standard input and read the JSON lines it prints. Config builds that line from a rules
 * array and an editor process id. The tests cover the newest-first order of running watched
 * programs, exit code 1 for bad input, and focus reports driven by rewriting which window in the
 * desktop file carries the f flag.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class ProcessWatchTests
{
    /// <summary>
    /// An editor of 0 means the test has no editor process; the anonymous type's property names
    /// become the keys rules and editorProcessId.
    /// </summary>
    static string Config(object rules, int editor = 0)
    {
        return new JavaScriptSerializer().Serialize(new { rules = rules, editorProcessId = editor });
    }

    [Fact]
    public void PrintsTheWatchedProgramsNewestFirstUntilItsInputEnds()
    {
        using (var desktop = new Desktop())
        {
            // Beta starts 300 ms after Alpha, so newest first gives b,a; other/Alpha.exe has the
            // same file name under another path and matches no rule.
            desktop.Copy("Alpha.exe");
            var beta = desktop.Copy("Beta.exe");
            desktop.Copy("other/Alpha.exe");
            var watch = desktop.Run("ProcessWatch");
            watch.StandardInput.WriteLine(Config(new[] {
                new { id = "a", path = desktop.Folder + "/Alpha.exe" },
                new { id = "b", path = desktop.Folder + "/Beta.exe" } }));
            Assert.Equal("b,a", Desktop.Order(desktop.Next()));
            // Killing Beta must produce a new line listing only a.
            Desktop.Kill(beta);
            Assert.Equal("a", Desktop.Order(desktop.Next()));
            // Closing standard input is what ends the program, with exit code 0.
            watch.StandardInput.Close();
            Assert.True(watch.WaitForExit(10000));
            Assert.Equal(0, watch.ExitCode);
        }
    }

    [Fact]
    public void ExitsWithOneOnTooManyRulesOrALineThatIsNoConfig()
    {
        using (var desktop = new Desktop())
        {
            // Each of the two bad lines goes to a fresh process; a config with 33 rules must be
            // rejected just like text that is not JSON.
            var rules = Enumerable.Range(0, 33).Select(i => new { id = "r" + i, path = "/r" + i + ".exe" });
            foreach (string line in new[] { Config(rules), "not a config" })
            {
                var watch = desktop.Run("ProcessWatch");
                watch.StandardInput.WriteLine(line);
                Assert.True(watch.WaitForExit(10000));
                Assert.Equal(1, watch.ExitCode);
            }
        }
    }

    [Fact]
    public void PrintsTheFocusedRuleAndTheEditorAfterTheirDwell()
    {
        using (var desktop = new Desktop())
        {
            var alpha = desktop.Copy("Alpha.exe");
            var shell = desktop.Copy("Shell.exe");
            int editor = Process.GetCurrentProcess().Id;
            // The editor is this test process itself; Shell owns two windows, one with s in its
            // flags and a TaskSwitcherWnd.
            string[] windows = { "1 " + alpha.Id + " v Alpha", "2 " + editor + " v Editor", "3 " + shell.Id + " vs Shell", "4 " + shell.Id + " v TaskSwitcherWnd" };
            // Marks the given window as the foreground one.
            System.Action<int> focus = handle => desktop.Windows(windows.Select((w, i) => i + 1 == handle ? w.Replace(" v ", " vf ") : w).ToArray());
            // Handle 0 matches no window, so nothing has the f flag and the first line must report
            // foregroundUnknown.
            focus(0);
            var watch = desktop.Run("ProcessWatch");
            watch.StandardInput.WriteLine(Config(new[] { new { id = "a", path = desktop.Folder + "/Alpha.exe", onlyWhileFocused = true } }, editor));
            Assert.Equal(true, desktop.Next()["foregroundUnknown"]);

            focus(1);
            Assert.Equal("a", desktop.Next()["focused"]);
            // While the TaskSwitcherWnd is in front, the report keeps a as focused but sets
            // foregroundUnknown.
            focus(4);
            var json = desktop.Next();
            Assert.Equal(new object[] { "a", false, true }, new[] { json["focused"], json["editorFocused"], json["foregroundUnknown"] });
            Thread.Sleep(500);
            focus(2);
            json = desktop.Next();
            // Focusing the editor window clears focused and sets editorFocused.
            Assert.Equal(new object[] { null, true, false }, new[] { json["focused"], json["editorFocused"], json["foregroundUnknown"] });

            focus(1);
            // Lines printed before a becomes focused again are skipped by the check.
            desktop.Next(j => (string)j["focused"] == "a");
            Desktop.Kill(alpha);
            // Once Alpha's process is gone, a line with an empty order must also have no focused
            // rule.
            json = desktop.Next(j => Desktop.Order(j) == "");
            Assert.Null(json["focused"]);
        }
    }
}
