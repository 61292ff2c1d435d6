using System;
using System.Threading;


namespace GardaZo.POD
{
    /// <summary>
    /// Small wrapper to DateTime.Now that allows us to delta our version of time.
    /// </summary>
    public sealed class RealTimeClock
    {
       /// <summary>
        /// Gets the current date and time based on local time plus delta value.
       /// </summary>
        public static DateTime Now
        {
            // Every caller sees local time shifted by the same process-wide Delta.
            get { return DateTime.Now.Add(delta_); }
        }

        /// <summary>
        /// This method returns the current date and time based on an offset from
        /// UTC time (i.e. what DateTime.UtcNow would return plus delta seconds).
        /// </summary>
        public static DateTime UtcNow
        {
            get { return DateTime.UtcNow.Add(delta_); }
        }

        /// <summary>
        /// Gets/Sets the delta for time (Now calculations).
        /// </summary>
        public static TimeSpan Delta
        {
            get { return delta_; }
            set { delta_ = value; }
        }

        /// <summary>
        /// Measures the duration method.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static TimeSpan MeasureDuration(MeasuredMethod method, object context)
        {
            // This uses the raw system clock, so the result is unaffected by Delta.
            DateTime start = DateTime.Now;
            method(context);
            return DateTime.Now - start;
        }

        /// <summary>
        /// Starts a timer that may be retrieved via the MarkDuration property.
        /// </summary>
        public static void Mark()
        {
            // The start time is stored per thread; MarkDuration only sees a Mark() made on the
            // same thread.
            Thread.SetData(slot_, UtcNow);
        }

        /// <summary>
        /// Gets the duration of time since a Mark() event was recorded on this thread.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Mark() was not called prior to invoking this method.</exception>
        public static TimeSpan MarkDuration
        {
            get
            {
                object startTime = Thread.GetData(slot_);
                if (startTime != null)
                {
                    // Both ends include Delta, so it cancels out unless Delta changed in between.
                    return UtcNow - (DateTime)startTime;
                }
                else
                {
                    throw new InvalidOperationException("Mark() must be called prior to using the MarkDuration property.");
                }
            }
        }

        public static bool MarkDurationInRange(TimeSpan expected, double tolerance)
        {
            TimeSpan markDuration = MarkDuration;
            // Tolerance is in seconds. For example, expected 5 s with tolerance 0.5 accepts 4.5 s
            // up to, but not including, 5.5 s.
            TimeSpan expectedHigh = expected.Add(TimeSpan.FromSeconds(tolerance));
            TimeSpan expectedLow = expected.Add(TimeSpan.FromSeconds(-tolerance));
            return markDuration >= expectedLow && markDuration < expectedHigh;
        }

        /// <summary>
        /// Prevents objects from being created of this type.
        /// </summary>
        private RealTimeClock()
        {}

        /// <summary>
        /// The internal time delta value.
        /// </summary>
        private static TimeSpan delta_ = TimeSpan.Zero;
        /// <summary>
        /// One unnamed slot per process holds every thread's Mark() time.
        /// </summary>
        private static LocalDataStoreSlot slot_ = Thread.AllocateDataSlot();
    }
}
