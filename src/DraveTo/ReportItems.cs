/*
 * Fixed presentation values. BrandColors gives two opaque brand colors, and ReportItems gives the
 * set sentences for flight events such as a crash, overspeed, stall, weight limits, landing setup
 * and arrival timing.
 */
using Android.Graphics;

namespace DraveTo
{
    public class BrandColors
    {
        public BrandColors() { }

        /// <summary>
        /// Alpha 255 makes the color fully opaque; each read builds a new Color instead of
        /// returning a cached one.
        /// </summary>
        public static Color Gold { get { return Color.Argb(255, 233, 212, 168); } }
        public static Color DarkGold { get { return Color.Argb(255, 131, 109, 79); } }
    }

    public static class ReportItems
    {
        /// <summary>
        /// Each getter returns the same literal on every read.
        /// </summary>
        public static string Crash { get { return "You crashed!"; } }
        public static string TaxiSpeed { get { return "Taxiing too fast"; } }
        public static string AirSpeed { get { return "Flying too fast"; } }
        public static string AirSpeed10k { get { return "Flying too fast below 10k feet"; } }
        public static string BankAngle { get { return "Passengers were frightened with your bank angle"; } }
        /// <summary>
        /// The 2.0G and 0.0G limits appear only in this wording; nothing here checks them.
        /// </summary>
        public static string GForce { get { return "Passengers were scared after you exceeded 2.0G"; } }
        public static string ZeroG { get { return "Passengers were sick after you reached 0.0G"; } }
        public static string ExceedLDWeight { get { return "Exceeded landing weight"; } }
        public static string ExceedTOWeight { get { return "Exceeded take off weight"; } }
        public static string Stall { get { return "Stalled aircraft"; } }
        public static string ArrivedTooEarly { get { return "Arrived too early, passengers had to wait for their rides"; } }
        public static string ArrivedLate { get { return "Arrived too late"; } }
        public static string ArrivedOnTime { get { return "Arrived on time"; } }
        public static string DescentRate { get { return "Descended too fast"; } }
        public static string Spoilers { get { return "Spoilers not extended on landing"; } }
        public static string NoFlapsLanding { get { return "Flaps not extended on landing"; } }
        public static string ReverseThrustBelow60 { get { return "Used reverse thrust below 60kts"; } }
        public static string TaxiMusic { get { return "Passengers were relaxed by music during taxi"; } }
    }
}
