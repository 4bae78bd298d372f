/*
 * Fixed UI text for flight report entries, plus two brand colors. The signed number in each
 * message is display text only; nothing here computes or applies a score.
 */
using Android.Graphics;

namespace WelteRel.Helpers
{
    /// <summary>
    /// Each get builds a fresh opaque color from ARGB components. The public constructor has no
    /// state to set up.
    /// </summary>
    public class BrandColors
    {
        public BrandColors() { }

        public static Color Gold { get { return Color.Argb(255, 233, 212, 168); } }
        public static Color DarkGold { get { return Color.Argb(255, 131, 109, 79); } }
    }

    /// <summary>
    /// Each property returns a constant message. All entries except Crash end with the points
    /// gained or lost in parentheses.
    /// </summary>
    public static class ReportItems
    {
         
        public static string Crash
        {
            get { return "You crashed!"; }
        }

        public static string TaxiSpeed
        {
            get { return "Taxiing too fast (-10)"; }
        }

        /// <summary>
        /// AirSpeed and AirSpeed10k are separate entries with different penalties: -30 in general
        /// and -20 below 10,000 feet.
        /// </summary>
        public static string AirSpeed
        {
            get { return "Flying too fast (-30)"; }
        }

        public static string AirSpeed10k
        {
            get { return "Flying too fast below 10k feet (-20)"; }
        }

        public static string BankAngle
        {
            get { return "Watch your bank angle (-30)"; }
        }
        public static string GForce
        {
            get { return "Exceeded 2.0G (-30)"; }
        }

        public static string ZeroG
        {
            get { return "ZeroG flight! (-30)"; }
        }

        /// <summary>
        /// The weight penalties differ: -10 for exceeding landing weight and -15 for exceeding
        /// takeoff weight.
        /// </summary>
        public static string ExceedLDWeight
        {
            get { return "Exceeded landing weight (-10)"; }
        }

        public static string ExceedTOWeight
        {
            get { return "Exceeded take off weight (-15)"; }
        }

        /// <summary>
        /// Stall carries the largest stated penalty, -40.
        /// </summary>
        public static string Stall
        {
            get { return "Stalled aircraft (-40)"; }
        }

        public static string ArrivedTooEarly
        {
            get { return "Arrived too early (-5)"; }
        }

        public static string ArrivedLate
        {
            get { return "Arrived too late (-10)"; }
        }


        /// <summary>
        /// ArrivedOnTime and TaxiMusic are the only positive entries, at +20 and +5.
        /// </summary>
        public static string ArrivedOnTime
        {
            get { return "Arrived on time (+20)"; }
        }



        public static string DescentRate
        {
            get { return "Descended too fast (-25)"; }
        }

        public static string Spoilers
        {
            get { return "Spoilers not extended on landing (-10)"; }
        }

        public static string NoFlapsLanding
        {
            get { return "Flaps not extended on landing (-10)"; }
        }

        public static string ReverseThrustBelow60
        {
            get { return "Used reverse thrust below 60kts (-5)"; }
        }



        public static string TaxiMusic
        {
            get { return "Passengers were relaxed by music on the ground (+5)"; }
        }

        public static string StrobeLights
        {
            get { return "Strobe lights off during takeoff (-20)"; }
        }

        public static string LandingLights
        {
            get { return "Landing lights not used (-5)"; }
        }
        /// <summary>
        /// NoScheduledFlightTime costs -20, the same as StrobeLights and AirSpeed10k.
        /// </summary>
        public static string NoScheduledFlightTime
        {
            get { return "No scheduled flight time (-20)"; }
        }



    }
}
