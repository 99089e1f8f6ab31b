namespace WelviRio.Model
{
    /// <summary>
    /// What the plug-in adds to an air segment: travel class, CO2, meal and distance.
    /// </summary>
    public class MyAdditionalSegmentInfo
    {
        public MyAdditionalSegmentInfo(int segmentNumber, string travelClass, string co2, string meal, double distance)
        {
            SegmentNumber = segmentNumber;
            TravelClass = travelClass;
            CO2 = co2;
            Meal = meal;
            Distance = distance;
        }

        public int SegmentNumber { get; }
        public string TravelClass { get; }
        /// <summary>
        /// As the service screen prints it, e.g. "123.45 kg", or empty.
        /// </summary>
        public string CO2 { get; }
        public string Meal { get; }
        /// <summary>
        /// Great-circle distance in whole kilometres.
        /// </summary>
        public double Distance { get; }
    }
}
