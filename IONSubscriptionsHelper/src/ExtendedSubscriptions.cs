namespace IONSubscriptionsHelper
{
    using ValreNex.Subscriptions;
    using System;


    /// <summary>
    /// This Class Is Used For Collect A Single Suscription And
    /// Subscription Schedule Start Time.
    /// </summary>    
    [Serializable]
    public class ExtendedSubscriptions
    {
        /// <summary>
        /// Gets or Sets Subscriptions.
        /// </summary>
        public Subscription Subscription { get; set; }

        /// <summary>
        /// Get Or Set Date Time Ticks Which Indicates Subscription Schedule Start Time.
        /// </summary>
        public long SubscriptionScheduleTimeSpanTicks { get; set; }
    }
}
