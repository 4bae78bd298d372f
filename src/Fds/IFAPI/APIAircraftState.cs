/*
 * Describes the aircraft-state reply for the data-contract serializer. Each [DataMember] property
 * is matched by its own name, so renaming one breaks the mapping. A key the reply lacks leaves its
 * property at the default: 0, false or null. Location arrives as a nested object holding Latitude
 * and Longitude.
 */
using System.Runtime.Serialization;

namespace Fds.IFAPI
{
    /// <summary>
    /// Reply to Airplane.GetState. Altitudes in feet, weight in kilograms, GroundSpeed and
    /// VerticalSpeed in metres per second, the other speeds in knots, angles in degrees.
    /// </summary>
    [DataContract]
    public class APIAircraftState : APIResponse
    {
        [DataMember]
        public Coordinate Location { get; set; }
        [DataMember]
        public double AltitudeMSL { get; set; }
        [DataMember]
        public double AltitudeAGL { get; set; }
        /// <summary>
        /// Both ground speeds are sent. 100 here arrives as about 194.4 in GroundSpeedKts, since 1
        /// m/s is about 1.944 knots.
        /// </summary>
        [DataMember]
        public double GroundSpeed { get; set; }
        [DataMember]
        public double GroundSpeedKts { get; set; }
        [DataMember]
        public double IndicatedAirspeedKts { get; set; }
        [DataMember]
        public double TrueAirspeed { get; set; }
        /// <summary>
        /// In metres per second, so a climb of 1,000 ft/min reads 5.08.
        /// </summary>
        [DataMember]
        public double VerticalSpeed { get; set; }
        [DataMember]
        public double HeadingMagnetic { get; set; }
        [DataMember]
        public double Bank { get; set; }
        [DataMember]
        public double GForce { get; set; }
        [DataMember]
        public double Weight { get; set; }
        [DataMember]
        public bool IsOverTakeoffWeight { get; set; }
        [DataMember]
        public bool IsOverLandingWeight { get; set; }
        [DataMember]
        public int FlapsIndex { get; set; }
        [DataMember]
        public SpoilersPosition SpoilersPosition { get; set; }
        [DataMember]
        public bool ReverseThrustState { get; set; }
        [DataMember]
        public bool IsAutopilotOn { get; set; }
        [DataMember]
        public bool Stalling { get; set; }
        [DataMember]
        public bool IsOnGround { get; set; }
        [DataMember]
        public bool IsLanded { get; set; }
        [DataMember]
        public bool IsOnRunway { get; set; }
        [DataMember]
        public bool IsPushbackActive { get; set; }
        [DataMember]
        public bool IsCrashed { get; set; }
    }

    [DataContract]
    public class Coordinate
    {
        [DataMember]
        public double Latitude { get; set; }
        [DataMember]
        public double Longitude { get; set; }
    }
}
