// Stand-in for the game (Core.GameExe), which can't be had here: writes the arguments it got, one a
// line, to the file named after --netlog, and exits 0. Copy the built exe into a game folder under
// the name Core.GameExe.
using System;
using System.IO;

namespace SolleLin.Stubs
{
    static class Game
    {
        static int Main(string[] args)
        {
            int index = Array.IndexOf(args, "--netlog");
            if (index >= 0 && index + 1 < args.Length) File.WriteAllLines(args[index + 1], args);
            return 0;
        }
    }
}
