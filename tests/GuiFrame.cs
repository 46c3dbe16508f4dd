using System.Text.RegularExpressions;

namespace Tests
{
    /// <summary>Reads what a `frame` printed: the console line that clicks the middle of a drawn part.</summary>
    public static class GuiFrame
    {
        public static string ClickOn(string frame, string label)
        {
            var line = frame.Split('\n').First(l => l.Contains(label));
            var m = Regex.Match(line, @" at (-?\d+),(-?\d+) (\d+)x(\d+)");
            int x = int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value) / 2;
            int y = int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[4].Value) / 2;
            return "click " + x + " " + y;
        }
    }
}
