// Stands in for Google Play services maps (Android.Gms.Maps and .Model): a map fragment whose map
// is ready on the UI thread and prints the lines and markers drawn on it.
using System.Collections.Generic;
using System.Globalization;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    /// <summary>
    /// MapFragment.NewInstance builds the map from the options, copying only the map type and zoom
    /// controls; GetMapAsync makes a default map if none exists yet and hands it to OnMapReady
    /// through Phone.RunOnUi. Lines and markers only print coordinates to six decimals, and the
    /// returned objects are not linked to the map.
    /// </summary>
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class GoogleMapOptions
    {
        internal int MapType { get; private set; }
        internal bool ZoomControlsEnabled { get; private set; }
        internal bool CompassEnabled { get; private set; }

        public GoogleMapOptions InvokeMapType(int mapType)
        {
            MapType = mapType;
            return this;
        }

        public GoogleMapOptions InvokeZoomControlsEnabled(bool enabled)
        {
            ZoomControlsEnabled = enabled;
            return this;
        }

        public GoogleMapOptions InvokeCompassEnabled(bool enabled)
        {
            CompassEnabled = enabled;
            return this;
        }
    }

    public class UiSettings
    {
        public bool ZoomControlsEnabled { get; set; }
        public bool MapToolbarEnabled { get; set; }
    }

    public class GoogleMap
    {
        public const int MapTypeSatellite = 2;
        public const int MapTypeTerrain = 3;

        internal GoogleMap(GoogleMapOptions options)
        {
            MapType = options.MapType;
            UiSettings = new UiSettings { ZoomControlsEnabled = options.ZoomControlsEnabled };
        }

        public int MapType { get; set; }
        public bool TrafficEnabled { get; set; }
        public bool BuildingsEnabled { get; set; }
        /// <summary>
        /// Setting MyLocationEnabled never throws here; Google's map throws a SecurityException
        /// when location permission has not been granted.
        /// </summary>
        public bool MyLocationEnabled { get; set; }
        public UiSettings UiSettings { get; private set; }

        public Polyline AddPolyline(PolylineOptions options)
        {
            var points = options.Points;
            var line = "map: line " + points.Count + " points";
            if (points.Count > 0)
                line += " from " + Place(points[0]) + " to " + Place(points[points.Count - 1]);
            Android.Host.Phone.Print(line);
            return new Polyline();
        }

        public Marker AddMarker(MarkerOptions options)
        {
            Android.Host.Phone.Print("map: marker \"" + options.Title + "\" at " + Place(options.Position)
                + " heading " + options.Rotation.ToString("0.#", CultureInfo.InvariantCulture));
            return new Marker();
        }

        static string Place(LatLng point)
        {
            if (point == null)
                return "(?)";
            return "(" + point.Latitude.ToString("0.######", CultureInfo.InvariantCulture) + ","
                + point.Longitude.ToString("0.######", CultureInfo.InvariantCulture) + ")";
        }
    }

    public class MapFragment : Android.App.Fragment
    {
        GoogleMap map;

        public static MapFragment NewInstance(GoogleMapOptions options)
        {
            return new MapFragment { map = new GoogleMap(options) };
        }

        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            if (map == null)
                map = new GoogleMap(new GoogleMapOptions());
            var ready = map;
            Android.Host.Phone.RunOnUi(() => callback.OnMapReady(ready));
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
    }

    public class PolylineOptions
    {
        internal readonly List<LatLng> Points = new List<LatLng>();

        public PolylineOptions Add(LatLng point)
        {
            Points.Add(point);
            return this;
        }
    }

    public class Polyline
    {
        internal Polyline()
        {
        }

        /// <summary>
        /// Color is only stored; Google's polyline is redrawn in the new colour.
        /// </summary>
        public int Color { get; set; }
    }

    public class BitmapDescriptor
    {
        internal BitmapDescriptor(int resourceId)
        {
            ResourceId = resourceId;
        }

        internal int ResourceId { get; private set; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromResource(int resourceId)
        {
            return new BitmapDescriptor(resourceId);
        }
    }

    public class MarkerOptions
    {
        internal LatLng Position { get; private set; }
        internal string Title { get; private set; }
        internal BitmapDescriptor Icon { get; private set; }
        internal float Rotation { get; private set; }

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions InvokeIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }

        public MarkerOptions SetRotation(float rotation)
        {
            Rotation = rotation;
            return this;
        }
    }

    public class Marker
    {
        internal Marker()
        {
        }
    }
}
