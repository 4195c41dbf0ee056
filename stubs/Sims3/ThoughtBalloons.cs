// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;

namespace Sims3.Gameplay.ThoughtBalloons
{
    public enum ThoughtBalloonTypes { kSpeechBalloon }
    public enum ThoughtBalloonDuration { Short, Medium }
    public enum ThoughtBalloonAxis { kDislike }
    public partial class ThoughtBalloonManager
    {
        public partial class BalloonData
        {
            public string Icon;
            public ThoughtBalloonTypes BalloonType;
            public ThoughtBalloonDuration Duration;
            public ThoughtBalloonAxis LowAxis, HighAxis;
            public BalloonData(string icon) { Icon = icon; }
        }
        public readonly Sims3.Gameplay.Actors.Sim Owner;
        public ThoughtBalloonManager(Sims3.Gameplay.Actors.Sim owner) { Owner = owner; }
        /// <summary>The balloon shows over the sim: a plain line on the output.</summary>
        public void ShowBalloon(BalloonData data)
        {
            Console.WriteLine("BALLOON: " + (Owner == null ? "" : Owner.FullName) + ": " + data.Icon);
        }
    }
}
