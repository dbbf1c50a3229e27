// The start of CitySim: the part a Unity player does and no more. The command line goes to the engine stand-in's
// player loop, which loads the game (CitySim.dll), runs its [RuntimeInitializeOnLoadMethod] methods and then frames
// until Application.Quit or the frame limit (-frames N).
namespace CitySimPlayer
{
    static class Program
    {
        static int Main(string[] args)
        {
            return UnityEngine.PlayerLoopRunner.Run(args);
        }
    }
}
