using System;
using System.Runtime.Serialization;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.ICM.Execution
{
    /// <summary>
    ///     Parameters for the ICM task.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/influx/icm/1.0.0")]
    public class ICMRunUserParameters : TaskUserParameters
    {
        /// <summary>
        /// Initializes a new instance of the class <see cref="ICMRunUserParameters"/>.
        /// </summary>
        public ICMRunUserParameters()
        {
            // Both windows default to 2 minutes when not supplied.
            HindcastMinutes = 2;
            ForecastMinutes = 2;
        }

        /// <summary>
        /// Gets or sets the time of forecast for simulation.
        /// </summary>
        [DataMember]
        public DateTime TimeOfForecast { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this is a cold start for the model.
        /// </summary>
        /// <value><c>true</c> if [cold start]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool ColdStart { get; set; }

        /// <summary>
        /// Unlike the other minute settings, this has no default in the constructor and stays 0
        /// unless set.
        /// </summary>
        [DataMember]
        public int MinimalHindcastMinutes { get; set; }

        /// <summary>
        /// Number of minutes of hindcast to compute.
        /// </summary>
        [DataMember]
        public int HindcastMinutes { get; set; }
        /// <summary>
        /// Gets or sets the number of minutes of forecast to compute
        /// </summary>
        [DataMember]
        public int ForecastMinutes { get; set; }
    }
}
