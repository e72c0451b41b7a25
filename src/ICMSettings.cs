namespace FendaVia.Influx.ICM
{
    /// <summary>
    /// Model ICM Setting
    /// </summary>
    public class ICMSettings
    {
        /// <summary>
        /// Url to call ICM service
        /// </summary>
        public string Url { get; set; }
    }
}
