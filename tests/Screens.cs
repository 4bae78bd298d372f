using System.Collections.Generic;
using Device;

namespace Tests
{
    /// <summary>Reads the device's screen: waiting for a text, finding the list row that holds one.</summary>
    static class Screens
    {
        public static bool Shows(Commands device, string text, double seconds = 10)
        {
            for (int i = 0; i < seconds * 10; i++, device.Wait(0.1))
                if (device.Screen().Contains(text))
                    return true;
            return false;
        }

        public static bool Gone(Commands device, string text, double seconds = 10)
        {
            for (int i = 0; i < seconds * 10; i++, device.Wait(0.1))
                if (!device.Screen().Contains(text))
                    return true;
            return false;
        }

        /// <summary>The text of each list row on the screen.</summary>
        public static List<string> Rows(string screen)
        {
            var rows = new List<string>();
            foreach (var line in screen.Split('\n'))
            {
                if (line.StartsWith("  row "))
                    rows.Add("");
                else if (line.StartsWith("    ") && rows.Count > 0)
                    rows[rows.Count - 1] += line + "\n";
            }
            return rows;
        }

        /// <summary>The number of the first list row holding text; -1 when none does.</summary>
        public static int Row(string screen, string text)
        {
            return Rows(screen).FindIndex(r => r.Contains(text));
        }
    }
}
