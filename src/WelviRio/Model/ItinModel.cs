namespace WelviRio.Model
{
    /// <summary>
    /// The whole itinerary: its placeholders and repeaters, and which template sections are shown.
    /// </summary>
    public class ItinModel : RepeaterItem
    {
        public bool DisplayHeader { get; set; } = true;
        public bool DisplayPassengers { get; set; } = true;
        public bool DisplayAirContent { get; set; } = true;
        public bool DisplayBookingClass { get; set; } = true;
        public bool DisplayCO2 { get; set; } = true;
        public bool DisplaySSRTKNE { get; set; } = true;
        public bool DisplaySSR { get; set; } = true;
        public bool DisplayNonAirContent { get; set; } = true;
        public bool DisplayFare { get; set; } = true;
        public bool DisplayFareDetails { get; set; } = true;
        public bool DisplayViewTrip { get; set; } = true;
        public bool DisplayTrawys { get; set; } = true;
        public bool DisplayBookingCom { get; set; } = true;
        public bool DisplayRMK { get; set; } = true;
        public bool DisplayFooter { get; set; } = true;
        /// <summary>
        /// Off unless the licence allows the offset link and the mapper set its placeholder.
        /// </summary>
        public bool DisplayCO2OffSet { get; set; }
    }
}
